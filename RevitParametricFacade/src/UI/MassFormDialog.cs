/*
 * Collects the settings of one mass (a tower, an organic form, a box, or a Generic Model picked in
 * Revit) through many cards of controls, previews it live, and hands back a MassFormParameters in
 * Result when accepted. LoadP fills every control from a parameter set with Loading raised, and
 * Read builds a fresh parameter set from the controls, so values travel model → controls → model
 * on every edit. OnChanged then decides which cards and controls are visible and renumbers the
 * card titles, and Draw paints either a 3D orbit scene, the organic world mass, or an editable
 * plan view. The heavy geometry (MakeGeo, BuildingFrame.Of) runs through LiveCache workers keyed
 * on the serialized parameters, so orbit drags redraw without recomputing. The syncing and Loading
 * flags stop combo handlers from reloading examples while code itself changes lists or selections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RevitParametricFacade.Core;
namespace RevitParametricFacade.UI
{
    /// <summary>Mass: scene composer. Towers · Organic · Boxes, 3D orbit, cat list, panel patterns.</summary>
    public class MassFormDialog : DialogBase
    {
        /// <summary>
        /// Set only by OnAccept. The pick-shape button also calls OnAccept before it closes, so the
        /// current settings go out with that result too.
        /// </summary>
        public MassFormParameters Result;
        /// <summary>
        /// The starting parameters, or a new default set when none is given. Its BaseX/BaseY/BaseZ
        /// are the placement point: SetBase and SetCustom overwrite them, Read copies them into
        /// every result, and Copy keeps them across example switches. Read also carries CompBridges
        /// and CompPodium over from it unchanged.
        /// </summary>
        readonly MassFormParameters basis;
        public bool PickAgain;
        /// <summary>
        /// Raised by the "Pick your shape in Revit" button, which closes with DialogResult.Yes
        /// rather than OK, so the caller can tell a pick request from a finished mass.
        /// </summary>
        public bool PickShape;
        /// <summary>
        /// Set by LoadP whenever the loaded parameters have an Organic kind, and by the free-form
        /// combo handler. On its own it does nothing; Org also requires the Make combo to be on
        /// organic forms.
        /// </summary>
        bool orgMode;
        ComboBox cCat, cEx, cBase, cProfile, cTwistCurve, cSkin, cPattern, cPanel, cMass, cSkinMat, cFamily, cPanelCells;
        NumericUpDown nW, nD, nH, nSides, nRound, nStar, nSeed, nRot, nFloor, nTop, nMid, nWave, nWaveN, nTwist, nLeanX, nLeanY, nRipple, nLobes, nSpiral, nBlocks, nGap, nShift, nGardens, nGardenFloors, nNotch, nDiv, nBands, nMemW, nMemD, nMinOpen, nMaxOpen;
        CheckBox chkLeanCurved, chkEditable, chkFloors, chkGeneric;
        Panel sSkin, sOutline, sProfile, sTwist, sBlocks;
        ComboBox cSculpt, cPodium, cCrown, cCrownSkin;
        NumericUpDown nPodH, nPodS, nCrownH, nPodTiers, nPodSet, nPodOX, nPodOY, nPodRot, nPodRound;
        NumericUpDown nWing, nFlare, nCopies, nCopyGap, nBridge, nMulSp, nTrSp, nMulW, nMulD;
        ComboBox cTubes;
        CheckBox chkBridge, chkCW, chkMulPod, chkPlan;
        int selKind, selCopy;
        PointF dragLast;
        bool planDrag;
        float plSc = 1f, plOx, plOy;
        NumericUpDown nSCount, nSFlow, nSThick, nSLift, nSBands;
        ComboBox cUse;
        NumericUpDown nSite, nTarget, nMaxH;
        CheckBox chkCore;
        Label briefNote;
        ComboBox cKind, cOrg, cODetail;
        Label orgAbout;
        NumericUpDown nOSize, nOHeight, nO1, nO2, nO3, nO4, nO5, nO6, nO7, nO8, nOCount, nOSeed, nORot, nOMemW, nOMemD;
        CheckBox chkOBase, chkOSkin;
        /// <summary>
        /// Index i of cOrg always names orgKinds[i]: the combo labels are built from this list, and
        /// LoadOrg appends to both together when a loaded kind is not among the offered ones.
        /// </summary>
        readonly List<WorldOrganic> orgKinds = new List<WorldOrganic>(MassFormModel.OfferedKinds);

        /// <summary>
        /// True only when a free-form kind is active and Make is on organic forms. Read uses it to
        /// decide whether ReadOrg overwrites the tower fields. OnChangedCore uses it to swap the
        /// tower cards for the free-form card.
        /// </summary>
        bool Org { get { return orgMode && Kind == 1; } }

        /// <summary>0 = towers, 1 = organic, 2 = boxes, 3 = your own shape (Generic Model).</summary>
        int Kind { get { return cKind != null ? Math.Max(0, cKind.SelectedIndex) : 0; } }
        CheckBox chkSmooth, chkWalls, chkSlabs, chkLevels, chkCores, chkCoreHoles, chkCoreRoof, chkCols;
        NumericUpDown nOFloor, nCoreOver;
        Panel sRB;
        ComboBox cParts, cGrid;
        Label frameNote;
        NumericUpDown nSetback, nMinPlate, nCoreW, nCoreD, nReach, nGrid, nGridAng, nColEdge, nColSize;
        Panel sEng;
        CheckBox chkEng, chkSub, chkOpenSkin;
        ComboBox cSys, cBldUse, cConc, cCode, cTerrain;
        Label engNote;

        /// <summary>
        /// Fixed preview height in pixels for the base dialog layout.
        /// </summary>
        protected override int PreviewHeight { get { return 300; } }

        /// <summary>
        /// Maps a "Made as" index to its sculpt kind. Anything outside the table, including -1 when
        /// nothing is selected, falls back to None, which means the body is built from the plan
        /// shape.
        /// </summary>
        static SculptKind SculptAt(int i) { return i >= 0 && i < TowerSculpts.Length ? TowerSculpts[i] : SculptKind.None; }

        /// <summary>
        /// Any index outside the list, including -1, falls back to the first offered kind. The list
        /// therefore has to hold at least one kind.
        /// </summary>
        WorldOrganic OrgAt(int i) { return i >= 0 && i < orgKinds.Count ? orgKinds[i] : orgKinds[0]; }

        /// <summary>
        /// Kept entry for entry with TowerSculptNames: both hold 22 entries, and LoadP finds a
        /// combo index with Array.IndexOf on this array. Reordering one without the other would
        /// select the wrong sculpt.
        /// </summary>
        static readonly SculptKind[] TowerSculpts = new SculptKind[] { SculptKind.None, SculptKind.FluidTower, SculptKind.CloudStack, SculptKind.BandedPebbles, SculptKind.DuneShells, SculptKind.SwirlRibbon, SculptKind.LayeredShell, SculptKind.FusedPods, SculptKind.CrystalRocks, SculptKind.TendrilBlade, SculptKind.WaveHall, SculptKind.MobiusLoop, SculptKind.FunnelCanopy, SculptKind.LotusPetals, SculptKind.PlanRibbon, SculptKind.WingsY, SculptKind.SweptRoof, SculptKind.FoldedPlates, SculptKind.SteppedFins, SculptKind.SailCluster, SculptKind.PetalShell, SculptKind.ShellLayers };

        static readonly string[] TowerSculptNames = new string[] { "Built from the plan shape (below)", "Fluid tower (flowing sections)", "Stacked pebbles", "Pebble with floor bands", "Dune shells", "Swirl ribbon", "Layered shell", "Fused pods", "Crystal rocks", "Tendril blade", "Wave hall", "Mobius loop", "Funnel canopy", "Lotus petals", "Plan ribbon (zigzag / S bar)", "Wings (Y / X plan)", "Swept roof", "Folded plates", "Stepped fins", "Sail cluster", "Fluted shell", "Layered shells" };

        /// <summary>
        /// The combo index is cast straight to MassPodium in Read and LoadP, so this list has to
        /// follow that enum's order.
        /// </summary>
        static readonly string[] PodiumNames = MassFormModel.PodiumNames;

        /// <summary>
        /// Cast straight to MassCrown. OnChangedCore compares the selected index with
        /// (int)MassCrown.Spire to hide the crown skin box for a spire.
        /// </summary>
        static readonly string[] CrownNames = new string[] { "Flat roof", "Spire", "Lantern (smaller top floors)", "Lantern and spire", "Sloped top", "Pyramid top", "Glass crown" };

        /// <summary>
        /// The selected index of this combo is what Kind returns, so the order fixes 0 towers, 1
        /// organic, 2 boxes and 3 own shape.
        /// </summary>
        static readonly string[] KindNames = new[] { "Towers", "Organic forms", "Boxes · square & rectangular", "Your own shape (a Generic Model in Revit)" };

        /// <summary>
        /// The display name comes from the organic kind's own spec, not from this dialog.
        /// </summary>
        static string OrgName(WorldOrganic k) { return WorldMassModel.Spec(k).Name; }

        /// <summary>
        /// Turns an identifier into words. A space goes before each capital that follows a
        /// non-capital, and that capital is lowercased. "RoundedRectangle" becomes "Rounded
        /// rectangle", and "AbCD" becomes "Ab cD" because D follows a capital. The first character
        /// is never changed.
        /// </summary>
        static string Nice(string s) { StringBuilder b = new StringBuilder(); for (int i = 0; i < s.Length; i++) { bool up = char.IsUpper(s[i]) && i > 0 && !char.IsUpper(s[i - 1]); if (up) b.Append(' '); b.Append(up ? char.ToLowerInvariant(s[i]) : s[i]); } return b.ToString(); }
        /// <summary>
        /// Display names for every member of an enum, in declaration order, each passed through
        /// Nice.
        /// </summary>
        static string[] NamesOf(Type t) { string[] r = Enum.GetNames(t); for (int i = 0; i < r.Length; i++) r[i] = Nice(r[i]); return r; }
        /// <summary>
        /// Cast to MassBase by index in Read. LoadP caps the index at the last entry, so an enum
        /// value beyond this list shows the last shape.
        /// </summary>
        static readonly string[] BaseNames = new string[] { "Rectangle", "Rounded rectangle", "Circle", "Ellipse", "Triangle", "Polygon", "Star", "Squircle", "Organic blob", "L-shape", "U-shape", "Cross", "Crescent", "Leaf", "Trapezoid", "Kidney", "Notched square (cut corner)", "Y-shape (three wings)", "Trefoil (three lobes)", "Bundled tubes (3 × 3)", "Y-plan spiral setbacks (27)" };
        /// <summary>
        /// The index is cast to MassProfile in Read and back in LoadP.
        /// </summary>
        static readonly string[] ProfileNames = new string[] { "Straight", "Taper", "Bulge", "Hourglass", "Vase", "Bullet", "Spire", "Pebble", "Waves" };
        /// <summary>
        /// The index is cast to MassSkin. OnChangedCore compares it with MassSkin.Panels to decide
        /// whether the closing-line card shows.
        /// </summary>
        static readonly string[] SkinNames = new string[] { "None (mass only)", "Mullions (pattern)", "Panels with openings", "Vertical fins", "Horizontal bands", "Fins and bands" };
        /// <summary>
        /// The first entries map to MassPanelPattern by index. The constructor appends the facade
        /// tool's pattern names after them, so a combo index at or past this array's length selects
        /// MassFormModel.FacadePatterns[index − length]. With these 9 names, index 11 picks
        /// FacadePatterns[2].
        /// </summary>
        static readonly string[] PanelNames = new string[] { "Uniform", "Gradient up", "Gradient down", "Wave around", "Attractor point", "Random", "Noise", "Stripes", "Checker" };
        /// <summary>
        /// Entry 4 is the zigzag curve. OnChanged shows the facet band box only for that curve and
        /// a nonzero twist.
        /// </summary>
        static readonly string[] TwistNames = new string[] { "Even", "Ease in and out", "Faster at the top", "Twist and return", "Zigzag (faceted, back and forth)" };

        /// <summary>
        /// Builds every card in screen order, wires the combo, orbit and mouse handlers, and only
        /// then loads basis. The accept button reads "Update mass" only for the two edit titles.
        /// </summary>
        public MassFormDialog(MassFormParameters init, List<MaterialInfo> mats, string title)
            : base(title ?? "Mass", "Towers · Organic forms · Boxes · or your own shape — pick, shape, add a second shape · Generic Model or Revit mass", title == "Edit tower" || title == "Edit mass" ? "Update mass" : "Create mass", mats)
        {
            basis = init ?? new MassFormParameters();
            // Kept for the roof pattern designer, which opens its own dialog with the same
            // material list.
            matsKept = mats;
            // The cards are made and filled by code: none of that is the user's change (LoadP below makes the one Changed).
            Loading = true;

            // Section makes a card and returns its panel. The numbered titles written here are
            // replaced later: OnChanged renumbers the visible cards from the titled list.
            Panel c = Section("1 · What to make");
            cKind = Combo(c, "Make", KindNames, true);

            sCustom = Section("Your own shape");
            Note(sCustom, Loc.T("Model a shape as a Generic Model in Revit, pick it here and reshape it with the tool: size, twist, taper, waves, lean and a sweeping foot. The new shape is placed on the original."), 46);
            // OnAccept fills Result from the controls before the dialog closes with Yes, so a pick
            // round-trip keeps everything set so far.
            Button(sCustom, "Pick your shape in Revit", delegate { OnAccept(); PickShape = true; DialogResult = DialogResult.Yes; Close(); }, true);
            customNote = Note(sCustom, "", 34);
            // These three sizes are read only when Make is on your own shape, where they replace
            // the plan width, depth and height.
            nCW = Num(sCustom, "Width (m)", 1m, 2000m, 1, 1m);
            nCD = Num(sCustom, "Depth (m)", 1m, 2000m, 1, 1m);
            nCH = Num(sCustom, "Height (m)", 1m, 2000m, 1, 1m);
            chkCReplace = Check(sCustom, "Replace the original (delete it when the new shape is made)");

            sOrg = Section("Free-form landmark mass");
            // Labels are taken from orgKinds in order, which keeps combo index and kind index the
            // same.
            string[] orgLabels = new string[orgKinds.Count]; for (int j = 0; j < orgLabels.Length; j++) orgLabels[j] = OrgName(orgKinds[j]);
            cOrg = Combo(sOrg, "Mass", orgLabels, true);
            cOrg.MaxDropDownItems = 20;
            orgAbout = Note(sOrg, "", 58);
            // Percent of the kind's default size. ReadOrg divides by 100 and multiplies the spec
            // size, so 150 % on a 40 m spec width gives 60 m.
            nOSize = Num(sOrg, "Size in plan (% of the default)", 20m, 300m, 0, 5m);
            nOHeight = Num(sOrg, "Height (% of the default)", 20m, 300m, 0, 5m);
            // Placeholders only. LoadOrg gives each box the current kind's label, range, decimals
            // and step, and OnChangedCore hides the boxes the kind has no option for.
            nO1 = Num(sOrg, "Option 1", 0m, 100m, 1, 1m); nO2 = Num(sOrg, "Option 2", 0m, 100m, 1, 1m); nO3 = Num(sOrg, "Option 3", 0m, 100m, 1, 1m); nO4 = Num(sOrg, "Option 4", 0m, 100m, 1, 1m);
            nO5 = Num(sOrg, "Option 5", 0m, 100m, 1, 1m); nO6 = Num(sOrg, "Option 6", 0m, 100m, 1, 1m); nO7 = Num(sOrg, "Option 7", 0m, 100m, 1, 1m); nO8 = Num(sOrg, "Option 8", 0m, 100m, 1, 1m);
            nOCount = Num(sOrg, "Count", 0m, 100m, 0, 1m);
            nOSeed = Num(sOrg, "Variation (seed)", 0m, 9999m, 0, 1m);
            nORot = Num(sOrg, "Rotation in plan (°)", -180m, 180m, 0, 5m);
            chkOBase = Check(sOrg, "Base"); chkOSkin = Check(sOrg, "Facade structure");
            nOMemW = Num(sOrg, "Member width (m)", 0.05m, 4m, 2, 0.05m);
            nOMemD = Num(sOrg, "Member depth (m)", 0.05m, 4m, 2, 0.05m);
            // Stored as ODetail 1 to 3, one more than the index.
            cODetail = Combo(sOrg, "Smoothness", new[] { "Quick", "Fine", "Very fine" }, true);
            Note(sOrg, Loc.T("Every surface is smooth (splines), so Wall and Curtain System by Face work on it."), 46);

            s0 = Section("2 · Start from an example");
            cFamily = Combo(s0, "Family", new[] { "Towers", "Organic", "Boxes", "All" }, true);
            cCat = Combo(s0, "Category", new[] { "All categories" }, true); cCat.MaxDropDownItems = 24;
            cEx = Combo(s0, "Example", new[] { "Custom" }, true); cEx.MaxDropDownItems = 24;
            // Picks the family from the basis example's category; an unknown or missing example
            // gives −1, which becomes 0. The combo is then hidden, and the category and example
            // lists follow Kind instead.
            cFamily.SelectedIndex = Array.IndexOf(new[] { "Towers", "Organic", "Boxes", "All" }, FamilyOf(MassFormModel.CategoryOf(basis.Example ?? ""))); if (cFamily.SelectedIndex < 0) cFamily.SelectedIndex = 0;
            FillCategories();
            // Refilling is skipped while syncing, so code that sets the family itself does not
            // wipe the category choice.
            cFamily.SelectedIndexChanged += delegate { if (!syncing) { FillCategories(); FillExamples(null); } };
            Vis(cFamily, false);

            sc = Section("3 · Tower body (how it’s made)");
            // Read maps this index through SculptAt, and LoadP maps back through TowerSculpts.
            cSculpt = Combo(sc, "Made as", TowerSculptNames, true);
            // The five sculpt boxes get their labels from SculptModel.Labels for the chosen
            // sculpt. OnChangedCore hides any box whose label is empty and hides all five for a
            // plan-built tower.
            nSCount = Num(sc, "Pieces", 1m, 24m, 0, 1m);
            nSFlow = Num(sc, "Flow (%)", 0m, 100m, 0, 5m);
            nSThick = Num(sc, "Thickness (m)", 0.15m, 30m, 2, 0.25m);
            nSLift = Num(sc, "Lift (%)", 0m, 100m, 0, 5m);
            nSBands = Num(sc, "Bands (0 = automatic)", 0m, 80m, 0, 1m);

            s1 = Section("4 · Base outline (plan shape)");
            sOutline = s1;
            cBase = Combo(s1, "Shape in plan", BaseNames, true);
            nW = Num(s1, "Width (m)", 1m, 1000m, 1, 1m);
            nD = Num(s1, "Depth (m)", 1m, 1000m, 1, 1m);
            nSides = Num(s1, "Sides / points", 3m, 24m, 0, 1m);
            nRound = Num(s1, "Roundness (%)", 0m, 100m, 0, 5m);
            nStar = Num(s1, "Star depth (%)", 5m, 90m, 0, 5m);
            nSeed = Num(s1, "Variation (seed)", 0m, 9999m, 0, 1m);
            nNotch = Num(s1, "Corner cut (%)", 10m, 70m, 0, 5m);
            nRot = Num(s1, "Rotation in plan (°)", -180m, 180m, 0, 5m);
            cTubes = Combo(s1, "Tube heights", MassFormModel.TubeNames, true);
            // Stored as a fraction (the value / 100) in WingSetback. OnChangedCore shows it only
            // for plan shapes with wings or points.
            nWing = Num(s1, "Wings step back in a spiral (%)", 0m, 90m, 0, 5m);

            s2 = Section("5 · Height & profile");
            sProfile = s2;
            nH = Num(s2, "Height (m)", 2m, 1000m, 1, 1m);
            nFloor = Num(s2, "Floor height (m)", 2m, 10m, 2, 0.1m);
            cProfile = Combo(s2, "Profile up the height", ProfileNames, true);
            nTop = Num(s2, "Size at the top (%)", 2m, 300m, 0, 5m);
            nMid = Num(s2, "Size at mid height (%)", 30m, 200m, 0, 2m);
            nWave = Num(s2, "Size waves (%)", 0m, 40m, 0, 1m);
            nWaveN = Num(s2, "Number of waves", 0.5m, 20m, 1, 0.5m);

            // The brief card is built but starts hidden, and is marked not shown below, so the
            // card numbering skips it.
            sBr = Section("6 · Brief & core");
            cUse = Combo(sBr, "Use", TowerBrief.Uses, true);
            nSite = Num(sBr, "Site area (m², 0 = not given)", 0m, 1e7m, 0, 100m);
            nTarget = Num(sBr, "Target GFA (m², 0 = none)", 0m, 5e7m, 0, 500m);
            nMaxH = Num(sBr, "Height limit (m, 0 = none)", 0m, 1500m, 0, 5m);
            chkCore = Check(sBr, "Core: lifts in zones, stairs and shafts, sized floor by floor");
            Buttons(sBr, "Fit height to GFA", FitHeight, "Floor areas", delegate { ShowFloors(); });
            // Fixed width so text wraps. UpdateBrief sets the height to fit the wrapped text.
            briefNote = new Label { ForeColor = Muted, AutoSize = false, Width = 292, Height = 120, Font = new Font("Segoe UI", 8.25f), UseMnemonic = false };
            T(sBr).Controls.Add(briefNote);
            T(sBr).SetColumnSpan(briefNote, 2);
            sBr.Visible = false;

            sPC = Section("7 · Podium & crown");
            cPodium = Combo(sPC, "Podium (base floors)", PodiumNames, true);
            // Ticking this switches Draw to the flat plan view and turns the orbit off, through
            // the handler added near the end of the constructor.
            chkPlan = Check(sPC, "Plan view: select and drag the tower or podium");
            nPodH = Num(sPC, "Podium height (m)", 3m, 80m, 1, 1m);
            // Percent of the tower footprint, stored as a fraction. 100 % is the minimum, so a
            // podium is never smaller than the tower.
            nPodS = Num(sPC, "Podium size (% of the tower)", 100m, 600m, 0, 10m);
            nPodTiers = Num(sPC, "Podium tiers (stepped)", 1m, 6m, 0, 1m);
            nPodSet = Num(sPC, "Setback per tier (m)", 0.5m, 40m, 1, 0.5m);
            nPodOX = Num(sPC, "Tower off the podium centre X (m)", -300m, 300m, 1, 1m);
            nPodOY = Num(sPC, "Tower off the podium centre Y (m)", -300m, 300m, 1, 1m);
            nPodRot = Num(sPC, "Podium rotation (°)", -180m, 180m, 0, 5m);
            nPodRound = Num(sPC, "Podium corner rounding (%)", 0m, 100m, 0, 5m);
            cCrown = Combo(sPC, "Top of the tower", CrownNames, true);
            nCrownH = Num(sPC, "Crown / spire height (m)", 1m, 300m, 1, 1m);
            cCrownSkin = Combo(sPC, "Skin on the top", MassFormModel.CrownSkinNames, true);

            // One panel under two names: sTwist for showing and hiding, f for adding controls.
            Panel f = sTwist = Section("8 · Twist, lean & ripple");
            nTwist = Num(f, "Twist over the height (°)", -720m, 720m, 0, 5m);
            cTwistCurve = Combo(f, "Twist curve", TwistNames, true);
            // Visible only when the twist curve is zigzag and the twist is not zero; see
            // OnChanged.
            nFacets = Num(f, "Facet bands up the height (zigzag)", 1m, 40m, 0, 1m);
            nLeanX = Num(f, "Lean X at the top (m)", -200m, 200m, 1, 1m);
            nLeanY = Num(f, "Lean Y at the top (m)", -200m, 200m, 1, 1m);
            chkLeanCurved = Check(f, "Curved lean (bends instead of tilting)");
            nRipple = Num(f, "Ripple (%)", 0m, 40m, 0, 1m);
            nLobes = Num(f, "Lobes / petals", 0m, 40m, 0, 1m);
            nSpiral = Num(f, "Spiral of the ripple (turns)", -5m, 5m, 2, 0.1m);

            sSkirt = Section("Sweeping foot");
            // The two flare values and the rise are percentages stored as fractions; the sideways
            // sweep is in metres.
            nSkX = Num(sSkirt, "Foot flares wider (% of the width)", 0m, 400m, 0, 5m);
            nSkY = Num(sSkirt, "Foot flares deeper (% of the depth)", 0m, 300m, 0, 5m);
            nSkH = Num(sSkirt, "The flare rises over (% of the height)", 5m, 100m, 0, 1m);
            nSkShift = Num(sSkirt, "The foot sweeps sideways (m)", -500m, 500m, 1, 1m);
            Note(sSkirt, Loc.T("A concave sweep down to the ground: sails, swooshes, a wing that rises into the tower."), 34);

            Panel g = sBlocks = Section("9 · Stacked blocks");
            nBlocks = Num(g, "Blocks (0 = continuous)", 0m, 60m, 0, 1m);
            nGap = Num(g, "Gap between blocks (m)", 0m, 20m, 1, 0.2m);
            nShift = Num(g, "Shift alternate blocks (m)", 0m, 40m, 1, 0.5m);
            nFlare = Num(g, "Each block flares to its top (%)", 0m, 50m, 0, 1m);

            sTw = Section("10 · Twin towers");
            // Copies greater than 1 reveal the gap and the skybridge options in OnChangedCore.
            nCopies = Num(sTw, "Towers (1 = single, 2 = twin)", 1m, 4m, 0, 1m);
            nCopyGap = Num(sTw, "Distance between the towers (m)", 5m, 500m, 1, 1m);
            chkMirror = Check(sTw, "Turn every second tower away (they lean and sweep apart: U, H)");
            chkBridge = Check(sTw, "Skybridge between the towers");
            nBridge = Num(sTw, "Skybridge level (% of the height)", 5m, 99m, 0, 1m);

            sg = Section("11 · Sky gardens");
            nGardens = Num(sg, "Sky gardens (0 = none)", 0m, 6m, 0, 1m);
            nGardenFloors = Num(sg, "Floors high, each", 1m, 6m, 0, 1m);

            sSkin = Section("12 · Facade skin");
            cSkin = Combo(sSkin, "Skin", SkinNames, true);
            cPattern = Combo(sSkin, "Mullion pattern", Mullions.Names, true);
            // Base opening patterns first, then the facade tool's patterns. Read and LoadP rely on
            // this order to tell the two groups apart by index.
            List<string> panelLabels = new List<string>(PanelNames); panelLabels.AddRange(MassFormModel.FacadePatternNames);
            cPanelCells = Combo(sSkin, "Panel layout", MassFormModel.PanelCellNames, true);
            cPanel = Combo(sSkin, "Opening pattern", panelLabels.ToArray(), true); cPanel.MaxDropDownItems = 24;
            nDiv = Num(sSkin, "Divisions around", 4m, 400m, 0, 1m);
            nBands = Num(sSkin, "Bands up (0 = one per floor)", 0m, 300m, 0, 1m);
            nMemW = Num(sSkin, "Member width (m)", 0.02m, 3m, 2, 0.02m);
            nMemD = Num(sSkin, "Member depth (m)", 0.02m, 5m, 2, 0.05m);
            nMinOpen = Num(sSkin, "Smallest opening (%)", 0m, 95m, 0, 5m);
            nMaxOpen = Num(sSkin, "Largest opening (%)", 0m, 95m, 0, 5m);

            // The closing-line card gets two callbacks. The first returns the unrolled skin size
            // (metres around, metres up) from CloseSurface. The second returns the opening ratio
            // at a normalized point, shown as the pad's field. Both read padP, or basis until the
            // first change.
            closing = ClosingCard("Lines close the openings along them", Loc.T("around ↔  ·  up ↕"),
                delegate { double u, v; MassFormModel.CloseSurface(padP ?? basis, out u, out v); return new SizeF((float)u, (float)v); },
                delegate(double s, double tq)
                {
                    // padP is refreshed from the controls in OnChangedCore. It is null only until
                    // the first change, when basis stands in.
                    MassFormParameters q = padP ?? basis;
                    // The panel field value is spread between the smallest and largest opening and
                    // kept in [0, 1]. MinOpen 0.2, MaxOpen 0.8 and a field value of 0.5 give 0.2 +
                    // 0.6 × 0.5 = 0.5.
                    return Math.Max(0, Math.Min(1, q.MinOpen + (q.MaxOpen - q.MinOpen) * MassFormModel.PanelValue(q, s, tq)));
                },
                false);
            // Snap targets for drawing lines: vertical snaps at the skin's real corners along the
            // perimeter, horizontal snaps at each storey height and the top.
            closing.Pad.Backdrop = SkinBackdrop;
            closing.Pad.SnapX = delegate { double u; return SkinCorners(padP ?? basis, out u); };
            closing.Pad.SnapY = delegate { return SkinFloors(padP ?? basis); };

            sCW = Section("13 · Curtain wall (mullions)");
            chkCW = Check(sCW, "Curtain wall with mullions");
            nMulSp = Num(sCW, "Mullion spacing (m)", 0.3m, 20m, 2, 0.1m);
            nTrSp = Num(sCW, "Transom spacing (m)", 0.5m, 20m, 2, 0.1m);
            nMulW = Num(sCW, "Mullion width (m)", 0.02m, 1m, 3, 0.005m);
            nMulD = Num(sCW, "Mullion depth (m)", 0.02m, 2m, 3, 0.01m);
            chkMulPod = Check(sCW, "Also on the podium");
            Note(sCW, Loc.T("Glass panels and mullions are Revit's own curtain system on the mass faces: edit the grid, panels and mullions in Revit"), 40);

            // The building card: levels, floors, cores and columns, previewed through FrameOf and
            // DrawFrame.
            sRB = Section("14 · Real building · storeys, cores, columns");
            Note(sRB, Loc.T("Makes the mass a building in Revit: a level and a floor on every storey, stair and lift cores where they fit, and columns inside the floors. The preview shows them."), 58);
            chkSlabs = Check(sRB, "Floors on every storey (Revit floors)");
            chkLevels = Check(sRB, "A Revit level at every storey (with its plan)");
            // This storey height is shown only for organic forms (see FrameVis). ReadOrg writes it
            // into FloorHeight in place of the tower floor height.
            nOFloor = Num(sRB, "Storey height (m)", 2.5m, 10m, 2, 0.1m);
            cParts = Combo(sRB, "Floors in", BuildingFrame.PartNames, true);
            nSetback = Num(sRB, "Floor edge back from the facade (m)", 0m, 5m, 2, 0.05m);
            nMinPlate = Num(sRB, "No floor strips narrower than (m)", 0m, 20m, 1, 0.5m);
            chkCores = Check(sRB, "Stair and lift cores (walls)");
            nCoreW = Num(sRB, "Core width (m)", 3m, 40m, 1, 0.5m);
            nCoreD = Num(sRB, "Core depth (m)", 3m, 40m, 1, 0.5m);
            nReach = Num(sRB, "Furthest floor from a core (m)", 10m, 120m, 0, 1m);
            chkCoreHoles = Check(sRB, "Cut the core shafts out of the floors");
            chkCoreRoof = Check(sRB, "Cores reach the roof of the mass");
            nCoreOver = Num(sRB, "Cores rise over the roof by (m, lift overrun)", 0m, 12m, 1, 0.5m);
            chkCols = Check(sRB, "Columns on a grid, storey by storey");
            cGrid = Combo(sRB, "Column grid", BuildingFrame.GridNames, true);
            nGrid = Num(sRB, "Column spacing (m)", 3m, 30m, 1, 0.3m);
            nGridAng = Num(sRB, "Grid angle (°)", -90m, 90m, 0, 1m);
            nColEdge = Num(sRB, "Columns inside the floor edge by (m)", 0m, 10m, 2, 0.1m);
            nColSize = Num(sRB, "Column size (m, square)", 0.2m, 2m, 2, 0.05m);
            frameNote = Note(sRB, "", 40);

            // Engineering inputs. FrameVis shows them only when sizing or the facade subsystem is
            // switched on.
            sEng = Section("15 · Structure & facade subsystem · preliminary engineering");
            Note(sEng, Loc.T("Sizes the structure for this mass (system, columns storey by storey, core walls, slabs, outrigger floors) and checks the facade brackets and anchors for wind. A design aid: a licensed structural engineer checks and signs the final design."), 70);
            chkEng = Check(sEng, "Size the structure (columns, core walls, slabs)");
            cSys = Combo(sEng, "Structural system", StructEngine.SystemNames, true);
            cBldUse = Combo(sEng, "Building use (floor loads)", StructEngine.UseNames, true);
            cConc = Combo(sEng, "Concrete", StructEngine.ConcreteNames, true);
            cCode = Combo(sEng, "Wind code", StructEngine.CodeNames, true);
            nWind = Num(sEng, "Basic wind speed (m/s)", 15m, 80m, 1, 1m);
            cTerrain = Combo(sEng, "Terrain around the site", StructEngine.TerrainNames, true);
            chkSub = Check(sEng, "Facade subsystem: brackets and rails on every slab edge");
            nBrSp = Num(sEng, "Bracket spacing along the edge (m)", 0.3m, 6m, 2, 0.05m);
            nPanW = Num(sEng, "Facade weight (kN/m²)", 0.1m, 5m, 2, 0.05m);
            nAnchN = Num(sEng, "Anchors per bracket", 1m, 8m, 0, 1m);
            cAnchor = Combo(sEng, "Anchor (catalogue of typical systems)", AnchorCatalogue.Names, true);
            cAnchor.MaxDropDownItems = 16;
            // The handler is attached before nAnchT and nAnchV exist. That works because Loading
            // is still true during construction, so the body returns before touching them.
            cAnchor.SelectedIndexChanged += delegate
            { // pick a catalogue anchor and its capacities fill themselves in
                if (Loading || syncing) return;
                int sel = cAnchor.SelectedIndex;
                // Index 0 and any index past the catalogue's tension table leave the capacities as
                // typed. Any other choice overwrites both boxes with that entry's tension and
                // shear.
                if (sel > 0 && sel < AnchorCatalogue.Tension.Length) { Set(nAnchT, AnchorCatalogue.Tension[sel]); Set(nAnchV, AnchorCatalogue.Shear[sel]); }
            };
            nAnchT = Num(sEng, "Anchor tension capacity (kN, from the catalogue)", 0.5m, 200m, 1, 0.5m);
            nAnchV = Num(sEng, "Anchor shear capacity (kN, from the catalogue)", 0.5m, 200m, 1, 0.5m);
            // Read copies this into FacadeOpen.
            chkOpenSkin = Check(sEng, "The skin is open or perforated (taken as solid: the safe side)");
            // Writes the HTML report to the temp folder and opens it; see ShowEngineeringReport.
            Button(sEng, "Engineering report (opens in the browser, print to PDF)", ShowEngineeringReport, false);
            engNote = Note(sEng, "", 58);

            sRoof = Section("16 · Roof pattern");
            Note(sRoof, Loc.T("The facade / floor pattern tool on the roof of this mass: panels, perforations (100 shapes), Voronoi and organic triangles, diagrids, Islamic lattices, laser-cut screens, 3D relief tiles, with every field (gradient, attractor, noise...) and your own closing lines. Laid in plan over the roof and draped on its real surface: flat, stepped, pitched or curved."), 84);
            // Declared further down with the roof state. Read and LoadP check it for null before
            // use.
            chkRoof = Check(sRoof, "Pattern on the roof");
            Button(sRoof, "Design the roof pattern...", DesignRoof, false);
            roofNote = Note(sRoof, "", 40);

            sAdd = Section("Add a second shape");
            // Entry 0 is None. The other entries give family index SelectedIndex − 1 in
            // FillAddCats and FillAddExamples.
            cAddFam = Combo(sAdd, "Second shape", new[] { "None", "Towers", "Organic forms", "Boxes" }, true);
            cAddCat = Combo(sAdd, "Category", new[] { "All" }, true); cAddCat.MaxDropDownItems = 24;
            cAddEx = Combo(sAdd, "Example", new[] { "-" }, true); cAddEx.MaxDropDownItems = 24;
            // Entry 1 is the "next to it" placement. PlaceAt switches to it, and OnChanged
            // relabels the X box as a gap when it is chosen.
            cAddPlace = Combo(sAdd, "Where", MassFormModel.AddPlaceNames, true);
            nAddSize = Num(sAdd, "Its size (% of the example)", 10m, 500m, 0, 5m);
            // Toggles click-to-place mode; the mouse handlers near the end of the constructor do
            // the placing.
            bPlace = Button(sAdd, "Place it by clicking in the picture", TogglePlace, false);
            nAddX = Num(sAdd, "Move it along X (m)", -2000m, 2000m, 1, 1m);
            nAddY = Num(sAdd, "Move it along Y (m)", -2000m, 2000m, 1, 1m);
            nAddRot = Num(sAdd, "Turn it (°)", -180m, 180m, 0, 5m);
            chkAddBridge = Check(sAdd, "Skybridge between the two shapes");
            nAddBrLevel = Num(sAdd, "Bridge level (% of the lower shape)", 10m, 95m, 0, 5m);
            nAddBrW = Num(sAdd, "Bridge width (m)", 2m, 30m, 1, 0.5m);
            nAddBrFl = Num(sAdd, "Bridge storeys", 1m, 6m, 0, 1m);
            chkAddPodium = Check(sAdd, "Shared podium under both shapes");
            nAddPodH = Num(sAdd, "Podium height (m)", 3m, 40m, 1, 0.5m);
            nAddPodM = Num(sAdd, "Podium margin around the shapes (m)", 0m, 40m, 1, 1m);
            // Both handlers skip while syncing or Loading, so LoadAdd can set the family and
            // category without the lists being refilled twice.
            cAddFam.SelectedIndexChanged += delegate { if (!syncing && !Loading) { FillAddCats(); FillAddExamples(null); } };
            cAddCat.SelectedIndexChanged += delegate { if (!syncing && !Loading) FillAddExamples(null); };

            Panel i = Section("15 · Output & materials");
            chkGeneric = Check(i, "Generic Model (off = a Revit mass)");
            chkEditable = Check(i, "Editable mass (push / pull in Revit)");
            chkFloors = Check(i, "Add mass floors on the project levels");
            chkSmooth = Check(i, "One continuous face per side (no split faces)");
            chkWalls = Check(i, "Walls on every facade face (Wall by Face, automatic)");
            cMass = MaterialCombo(i, "Mass material (type parameter)");
            cSkinMat = MaterialCombo(i, "Skin material (type parameter)");

            // Each card with the base title it should carry. OnChanged walks this list in order
            // and writes "n · title" on every card still shown, so the numbers close up when cards
            // hide.
            foreach (KeyValuePair<Panel, string> p in new[] {
                new KeyValuePair<Panel, string>(c, "What to make"), new KeyValuePair<Panel, string>(sCustom, "Your own shape"), new KeyValuePair<Panel, string>(sOrg, "Free-form landmark mass"), new KeyValuePair<Panel, string>(s0, "Start from an example"),
                new KeyValuePair<Panel, string>(sc, "Tower body (how it’s made)"), new KeyValuePair<Panel, string>(s1, "Base outline (plan shape)"), new KeyValuePair<Panel, string>(s2, "Height & profile"),
                new KeyValuePair<Panel, string>(sPC, "Podium & crown"), new KeyValuePair<Panel, string>(f, "Twist, lean & ripple"), new KeyValuePair<Panel, string>(sSkirt, "Sweeping foot"), new KeyValuePair<Panel, string>(g, "Stacked blocks"), new KeyValuePair<Panel, string>(sTw, "Twin towers"), new KeyValuePair<Panel, string>(sg, "Sky gardens"),
                new KeyValuePair<Panel, string>(sSkin, "Facade skin"), new KeyValuePair<Panel, string>(closing.Card, "Close the pattern with lines"), new KeyValuePair<Panel, string>(sCW, "Curtain wall (mullions)"),
                new KeyValuePair<Panel, string>(sRB, "Real building · storeys, cores, columns"), new KeyValuePair<Panel, string>(sAdd, "Add a second shape"), new KeyValuePair<Panel, string>(i, "Output & materials") }) titled.Add(p);
            // A missing entry counts as shown, so only an explicit false hides a card from the
            // numbering.
            shown[sBr] = false;

            // Switching Make replaces the whole parameter set. Own shape keeps the current
            // settings but strips every tower option. The other kinds load the first
            // non-organic-world example of that family, or a default set when none exists. The
            // lists are then refilled for the new family.
            cKind.SelectedIndexChanged += delegate
            {
                if (Loading || syncing) return;
                int want = Kind;
                MassFormParameters pick = null;
                if (want == 3)
                {
                    // Copy(…, true) keeps the base point, the output, building and engineering
                    // settings and the mass material from the current controls.
                    pick = Copy(Read(), true); pick.Family = 3; pick.Organic = WorldOrganic.None; pick.Sculpt = SculptKind.None; pick.Copies = 1; pick.Podium = MassPodium.None; pick.Crown = MassCrown.None; pick.Skin = MassSkin.None; pick.CurtainWall = false; pick.Blocks = 0; pick.SkyGardens = 0; pick.Example = "";
                    // Without a stored mesh for this key, the key is cleared and the twist,
                    // profile, lean, foot and waves are reset, so a new pick starts as a plain
                    // copy of the shape.
                    if (!CustomShapes.Has(pick)) { pick.CustomKey = ""; pick.Twist = 0; pick.Profile = MassProfile.Straight; pick.LeanX = pick.LeanY = 0; pick.SkirtX = pick.SkirtY = pick.SkirtShift = 0; pick.WaveAmp = 0; }
                }
                else
                {
                    // Takes the first match in the dictionary's enumeration order. Examples with
                    // an organic world kind are passed over, so the result goes through the
                    // ordinary mass path.
                    foreach (string n in MassFormModel.Examples.Keys)
                        if (MassFormModel.FamilyIndex(MassFormModel.CategoryOf(n)) == want && MassFormModel.Examples[n].Organic == WorldOrganic.None) { pick = Copy(MassFormModel.Examples[n], true); break; }
                    // No matching example gives a default parameter set with only the family set.
                    pick = pick ?? new MassFormParameters(); pick.Family = want; pick.CustomKey = "";
                }
                // LoadP sets Make from the loaded set, then the category and example lists are
                // rebuilt for that family with the example selected.
                LoadP(pick); FillCategories(); FillExamples(pick.Example);
            };
            // A new free-form kind loads that kind's own defaults into a copy of the current
            // settings. Only the mass material is carried over by hand, because Defaults may
            // overwrite it.
            cOrg.SelectedIndexChanged += delegate
            {
                if (Loading || syncing) return;
                orgMode = true; MassFormParameters q = Copy(Read(), true); string mm = q.MassMaterial;
                WorldMassModel.Defaults(q, OrgAt(cOrg.SelectedIndex)); q.MassMaterial = mm;
                LoadP(q);
            };
            // A new category rebuilds the example list for it and falls back to Custom.
            cCat.SelectedIndexChanged += delegate { if (!syncing) FillExamples(null); };
            // Choosing a named example loads a copy of it, keeping placement and output settings.
            // Entry 0 (Custom) and changes made by code are ignored.
            cEx.SelectedIndexChanged += delegate
            {
                if (Loading || syncing || cEx.SelectedIndex <= 0) return;
                MassFormParameters e; if (MassFormModel.Examples.TryGetValue((string)cEx.SelectedItem, out e)) LoadP(Copy(e, true));
            };
            // The view cube is on and the elevation is held between 0 and 90 degrees, so the view
            // never goes under the ground.
            orbit.Cube = true; orbit.MinEl = 0; orbit.MaxEl = 90;
            orbit.Attach(Preview);
            orbit.Changed += delegate { Redraw(); };
            // The orbit's home action refits the zoom to the model.
            orbit.Home += delegate { ZoomFit(); };
            // plan view edit: click to select the tower or podium, drag to move it
            Preview.MouseDown += delegate(object o, MouseEventArgs e) { if (chkPlan.Checked && e.Button == MouseButtons.Left) PlanDown(e.Location); };
            Preview.MouseMove += delegate(object o, MouseEventArgs e) { if (chkPlan.Checked) PlanMove(e.Location); };
            // Ends any plan drag. A placing click counts only if the pointer moved under 4 pixels
            // (x plus y) since button down and the orbit is not turning. Down at (100, 100) and up
            // at (102, 101) moves 3 and places; a longer drag only turns the view.
            Preview.MouseUp += delegate(object o, MouseEventArgs e) { planDrag = false; if (placing && e.Button == MouseButtons.Left && !orbit.Turning && Math.Abs(e.X - placeDown.X) + Math.Abs(e.Y - placeDown.Y) < 4) PlaceAt(e.Location); };
            // Records where a placing click started, for the distance test on button up.
            Preview.MouseDown += delegate(object o, MouseEventArgs e) { if (placing && e.Button == MouseButtons.Left) placeDown = e.Location; };
            // Plan view and orbit exclude each other, and the selection is cleared each time the
            // view switches.
            chkPlan.CheckedChanged += delegate { orbit.Enabled = !chkPlan.Checked; selKind = 0; Redraw(); };
            // Loading is dropped first so the LoadP below restores it to false and its closing
            // Changed is processed normally.
            Loading = false;
            // FillExamples selects the basis example by name, or Custom when it is not in the
            // list.
            LoadP(basis); FillExamples(basis.Example);
        }

        /// <summary>
        /// Click-to-place mode for the second shape, switched by TogglePlace.
        /// </summary>
        bool placing;
        /// <summary>
        /// Button-down point of a placing click, compared on button up.
        /// </summary>
        Point placeDown;
        PillButton bPlace;

        /// <summary>
        /// Placing needs a chosen second-shape example. Without one the user is told so and the
        /// mode stays unchanged.
        /// </summary>
        void TogglePlace()
        {
            if (string.IsNullOrEmpty(ReadAddExample()))
            {
                MessageBox.Show(this, Loc.T("Choose the second shape first (its family, category and example above), then click where it should stand."), "Pelvatra");
                return;
            }
            placing = !placing;
            // The button text and cursor show the mode. Redraw brings the placement cross in or
            // out of the preview.
            bPlace.Text = Loc.T(placing ? "Click in the picture where it should stand  (click again to stop)" : "Place it by clicking in the picture");
            Preview.Cursor = placing ? Cursors.Cross : Cursors.Default;
            if (placing) Info.Text = Loc.T("Click in the picture: the second shape goes where you click (its centre on the ground). Drag to turn the view as usual.");
            Redraw();
        }

        /// <summary>
        /// The second-shape example name, or null if reading the controls throws. An empty string
        /// means none was chosen.
        /// </summary>
        string ReadAddExample() { try { return Read().AddExample; } catch { return null; } }

        /// <summary>Puts the second shape's centre where the click landed. The mass keeps the picture it was drawn on, so
        /// the ground under the click is found with the same view, the same size and the same rotation.</summary>
        void PlaceAt(Point at)
        {
            // Draw sets lastScene and clears worldScene, and DrawWorld sets worldScene, so this
            // picks the scene drawn last: the click is tested against the same projection the user
            // sees.
            Scene3D sc = worldScene ?? lastScene;
            // Nothing has been drawn yet, so there is no view to project the click into.
            if (sc == null) return;
            double gx, gy;
            // GroundAt fails when the view ray does not meet the ground, as with an edge-on view.
            if (!sc.GroundAt(at.X, at.Y, out gx, out gy)) { Info.Text = Loc.T("Turn the view a little from the side (not edge-on) and click again."); return; }
            MassFormParameters p = Read();
            // The "next to it" placement adds its own offset on top of AddX. That offset is read
            // as tw − AddX and taken off the clicked ground point, so the shape's centre lands
            // under the click. With tw 45 and AddX 5 the offset is 40, and a click at x 60 stores
            // 20.
            double gap = 0;
            double tw, td, th, lift;
            if (cAddPlace.SelectedIndex == 1)
            {
                // next to it: the placement adds its own offset, so take that off
                if (MassFormModel.AddOnOf(p, out tw, out td, out th, out lift) != null) gap = tw - p.AddX;
            }
            else if (cAddPlace.SelectedIndex != 1)
            {
                // any other placement is switched to next to it first
                syncing = true; cAddPlace.SelectedIndex = 1; syncing = false;
                // Read again after the switch, so the offset is computed for the "next to it"
                // placement.
                p = Read(); double w2; double h2;
                if (MassFormModel.AddOnOf(p, out w2, out h2, out lift, out td) != null) gap = w2 - p.AddX;
            }
            // X is rounded to 0.1 m after the offset is taken off; Y is the clicked ground Y,
            // rounded the same way.
            Set(nAddX, Math.Round(gx - gap, 1)); Set(nAddY, Math.Round(gy, 1));
            Changed();
        }

        /// <summary>
        /// Deep copy through a serialize and deserialize round trip, so later edits never touch the
        /// stored example. With keepPlace the base point comes from basis. The output, building
        /// frame, engineering and mass material come from the current controls, and the skin
        /// material only when the copied set has no skin. Read is called here, so the controls must
        /// already exist.
        /// </summary>
        MassFormParameters Copy(MassFormParameters ex, bool keepPlace)
        {
            MassFormParameters np = SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(ex)) ?? new MassFormParameters();
            if (keepPlace) { MassFormParameters cur = Read();
                np.BaseX = basis.BaseX; np.BaseY = basis.BaseY; np.BaseZ = basis.BaseZ;
                np.Editable = cur.Editable; np.MassFloors = cur.MassFloors; np.AsGenericModel = cur.AsGenericModel; np.SmoothFaces = cur.SmoothFaces; np.FaceWalls = cur.FaceWalls; np.Slabs = cur.Slabs; np.Levels = cur.Levels; np.FloorParts = cur.FloorParts; np.SlabSetback = cur.SlabSetback; np.MinPlate = cur.MinPlate; np.Cores = cur.Cores; np.CoreWidth = cur.CoreWidth; np.CoreDepth = cur.CoreDepth; np.CoreReach = cur.CoreReach; np.CoreHoles = cur.CoreHoles; np.CoreToRoof = cur.CoreToRoof; np.CoreOverRoof = cur.CoreOverRoof; np.Columns = cur.Columns; np.GridKind = cur.GridKind; np.GridSpacing = cur.GridSpacing; np.GridAngle = cur.GridAngle; np.ColumnEdge = cur.ColumnEdge; np.ColumnSize = cur.ColumnSize; CopyEngineering(cur, np); np.MassMaterial = cur.MassMaterial; if (np.Skin == MassSkin.None) np.SkinMaterial = cur.SkinMaterial; }
            return np;
        }

        /// <summary>
        /// Limits an index to the combo's range. An empty combo gives 0.
        /// </summary>
        static int Clamp(int v, ComboBox c) { return Math.Max(0, Math.Min(c.Items.Count - 1, v)); }
        /// <summary>
        /// Copies the engineering and facade subsystem inputs from one parameter set to another.
        /// Copy uses it so a new example keeps the user's structural settings.
        /// </summary>
        static void CopyEngineering(MassFormParameters a, MassFormParameters b)
        {
            b.Engineer = a.Engineer; b.StructSystem = a.StructSystem; b.Occupancy = a.Occupancy; b.ConcreteGrade = a.ConcreteGrade; b.WindCode = a.WindCode;
            b.WindSpeed = a.WindSpeed; b.Terrain = a.Terrain; b.Subsystem = a.Subsystem; b.BracketSpacing = a.BracketSpacing; b.PanelWeight = a.PanelWeight;
            b.AnchorsPerBracket = a.AnchorsPerBracket; b.AnchorTension = a.AnchorTension; b.AnchorShear = a.AnchorShear; b.FacadeOpen = a.FacadeOpen;
        }

        /// <summary>
        /// Category to family word. FamilyIndex 1 and 2 give Organic and Boxes; every other value,
        /// including the own-shape index, gives Towers.
        /// </summary>
        static string FamilyOf(string cat) { switch (MassFormModel.FamilyIndex(cat)) { case 1: return "Organic"; case 2: return "Boxes"; default: return "Towers"; } }
        /// <summary>
        /// The part after " — ", or the whole text when the separator is missing or at position 0.
        /// "Towers — Twisted" gives "Twisted".
        /// </summary>
        static string Short(string cat) { int d = cat.IndexOf(" — "); return d > 0 ? cat.Substring(d + 3) : cat; }
        /// <summary>
        /// Rebuilds the category list for the family of Make. Own shape (Kind 3) lists the tower
        /// categories. Entry 0, "All …", means no filter.
        /// </summary>
        void FillCategories()
        {
            syncing = true;
            try
            {
                string fam = new[] { "Towers", "Organic", "Boxes", "Towers" }[Math.Min(3, Kind)];
                cCat.BeginUpdate(); cCat.Items.Clear();
                // "Boxes" gives "All boxes"; organic gets its own wording.
                cCat.Items.Add("All " + (fam == "Organic" ? "organic forms" : fam.ToLowerInvariant()));
                foreach (string c in MassFormModel.Categories) if (FamilyOf(c) == fam) cCat.Items.Add(c);
                // Selecting entry 0 under syncing keeps the category handler from rebuilding the
                // examples now; callers follow with FillExamples themselves.
                cCat.EndUpdate(); cCat.SelectedIndex = 0;
            }
            finally { syncing = false; }
        }
        /// <summary>
        /// Rebuilds the example list: Custom first, then every example in the family of Make and,
        /// when a category is chosen, only in that category. The select name is chosen if present,
        /// otherwise Custom.
        /// </summary>
        void FillExamples(string select)
        {
            syncing = true;
            try
            {
                string fam = new[] { "Towers", "Organic", "Boxes", "Towers" }[Math.Min(3, Kind)];
                string only = cCat.SelectedIndex > 0 ? (string)cCat.SelectedItem : null;
                cEx.BeginUpdate(); cEx.Items.Clear(); cEx.Items.Add("Custom");
                foreach (string n in MassFormModel.Examples.Keys)
                {
                    string c = MassFormModel.CategoryOf(n);
                    if (fam != "All" && FamilyOf(c) != fam) continue;
                    if (only != null && c != only) continue;
                    cEx.Items.Add(n);
                }
                cEx.EndUpdate();
                // A name not in the filtered list gives −1, which falls back to Custom at 0.
                int sel = select != null ? cEx.Items.IndexOf(select) : -1;
                cEx.SelectedIndex = Math.Max(0, sel);
                // The label counts real examples, leaving out Custom: 12 entries show "Example ·
                // 11".
                Labels[cEx].Text = Loc.T("Example") + "  ·  " + (cEx.Items.Count - 1).ToString();
            }
            finally { syncing = false; }
        }

        /// <summary>Fills the free-form cards from the parameters; the option boxes take the kind's own labels and ranges.</summary>
        void LoadOrg(MassFormParameters p)
        {
            // None, as on a tower set, shows the first offered kind, so the free-form card always
            // has a valid kind selected.
            WorldOrganic k = p.Organic == WorldOrganic.None ? orgKinds[0] : p.Organic;
            OrgSpec s = WorldMassModel.Spec(k);
            // A loaded kind that is not on offer is appended to both the list and the combo,
            // keeping their indices paired.
            if (!orgKinds.Contains(k)) { orgKinds.Add(k); cOrg.Items.Add(OrgName(k)); }
            cOrg.SelectedIndex = Math.Max(0, orgKinds.IndexOf(k));
            orgAbout.Text = Loc.T(s.About);
            NumericUpDown[] ns = new[] { nO1, nO2, nO3, nO4, nO5, nO6, nO7, nO8 };
            double[] vs = new[] { p.O1, p.O2, p.O3, p.O4, p.O5, p.O6, p.O7, p.O8 };
            // Each option box takes the kind's label, range, decimals and step before its value,
            // so Set lands inside the new range. Boxes for options the kind lacks keep their old
            // setup and are hidden in OnChangedCore.
            for (int i = 0; i < ns.Length; i++)
            {
                OrgOption o = WorldMassModel.OptAt(s, i);
                if (o != null) { Range(ns[i], Loc.T(o.Label), o.Min, o.Max, o.Dec, o.Inc); Set(ns[i], vs[i]); }
            }
            if (s.Count != null) { Range(nOCount, Loc.T(s.Count.Label), s.Count.Min, s.Count.Max, 0, 1.0); Set(nOCount, p.OCount); }
            if (s.BaseLabel != null) chkOBase.Text = Loc.T(s.BaseLabel);
            if (s.SkinLabel != null) chkOSkin.Text = Loc.T(s.SkinLabel);
            // Size and height are stored as fractions of the default and shown as percent: 1.2
            // shows 120.
            Set(nOSize, p.OSize * 100); Set(nOHeight, p.OHeight * 100); Set(nOSeed, p.Seed); Set(nORot, p.Rotation);
            Set(nOMemW, p.MemberWidth); Set(nOMemD, p.MemberDepth);
            chkOBase.Checked = p.OBase; chkOSkin.Checked = p.OSkin;
            // ODetail 1 to 3 maps to index 0 to 2, and values outside are clamped: 0 gives index 0
            // and 5 gives 2.
            cODetail.SelectedIndex = Math.Max(0, Math.Min(2, p.ODetail - 1));
        }

        /// <summary>
        /// The picked Generic Model's key and name. They are set by SetCustom and LoadP, and
        /// written into the result by Read only when Make is on your own shape.
        /// </summary>
        string customKey = "", customName = "";
        /// <summary>
        /// Starts at −1; SetCustom stores the picked element's id.
        /// </summary>
        long customSource = -1;
        List<MaterialInfo> matsKept;

        // ---------- roof pattern ----------
        CheckBox chkRoof;
        /// <summary>
        /// The roof pattern from the facade designer. It survives every edit in this dialog and is
        /// copied into Read's result, is null until designed or loaded, and is passed back to the
        /// designer to edit.
        /// </summary>
        FacadeParameters roofP;

        /// <summary>
        /// Opens the facade designer on the roof of the current mass. The roof field is built
        /// first, and errors or an empty roof end with a message. The designer gets the roof
        /// outline in local coordinates and the floor context. On OK the pattern is stored, the
        /// roof box ticked and the preview updated. The dialog is disposed in every case.
        /// </summary>
        void DesignRoof()
        {
            MassFormParameters p = Read();
            RoofField f;
            try { f = MassRoofPattern.Field(p); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pelvatra"); return; }
            if (f.Empty) { MessageBox.Show(this, Loc.T("This mass has no roof to pattern yet."), "Pelvatra"); return; }
            double ox, oy, rw, rd;
            // Only the roof's width and depth go to the designer. The origin values are not used
            // here.
            MassRoofPattern.Extent(f, out ox, out oy, out rw, out rd);
            List<List<Pt2>> outline = MassRoofPattern.OutlineLocal(f);
            FacadeDialog fa = new FacadeDialog(roofP ?? MassRoofPattern.DefaultRoof(), rw, rd, 0, matsKept, "Roof pattern", outline, FacadeContext.Floor, false);
            try
            {
                // One host: the roof, captioned with its size such as "12.0 × 8.5 m".
                fa.SetHosts(rw, rd, 1, outline, Loc.T("the roof of the mass") + "  ·  " + rw.ToString("0.0") + " × " + rd.ToString("0.0") + " m");
                if (OpenScreen(fa) == DialogResult.OK && fa.Result != null)
                {
                    roofP = fa.Result; chkRoof.Checked = true; Changed();
                }
            }
            finally { fa.Dispose(); }
        }

        /// <summary>The roof designer on the mass preview: the same pattern, draped on the roof surface.</summary>
        void DrawRoofPattern(Scene3D sc, MassFormParameters p)
        {
            // No pattern ticked, or none designed: nothing is drawn. The note asks for a design
            // only when the box is ticked.
            if (!p.RoofPattern || p.Roof == null) { if (roofNote != null) roofNote.Text = p.RoofPattern ? Loc.T("No roof pattern designed yet: click Design the roof pattern...") : ""; return; }
            List<RoofPiece> pieces;
            // At most 6000 pieces are asked for. A failure is logged and the preview simply goes
            // without the pattern.
            try { pieces = MassRoofPattern.Pieces(p, 6000); } catch (Exception e) { Log.Write("roof pattern preview: " + e.Message); return; }
            // Falls back to the skin material colour. A roof material found in the catalogue
            // overrides it, and a lookup failure keeps the fallback.
            Color face = MatColor(cSkinMat, Color.FromArgb(214, 202, 178));
            try { MaterialInfo m = MaterialCatalog.FindPelvatra(p.Roof.Material); if (m != null) face = Color.FromArgb((int)m.R, (int)m.G, (int)m.B); } catch { }
            int n = 0;
            foreach (RoofPiece r in pieces)
            {
                // Pieces with fewer than three points cannot form a face.
                if (r.Outer.Count < 3) continue;
                // Every vertex is pushed off the roof along the piece normal: the bottom by Lift,
                // the top by Lift plus Thickness. On a flat roof at z 30 with lift 0.1 and
                // thickness 0.05 the bottom sits at 30.1 and the top at 30.15.
                P3 nn = r.Normal();
                double lift = r.Lift, th = r.Thickness;
                List<P3> top = new List<P3>(r.Outer.Count), bot = new List<P3>(r.Outer.Count);
                foreach (Pt2 v in r.Outer)
                {
                    double z = r.ZAt(v.X, v.Y);
                    bot.Add(new P3(v.X + nn.X * lift, v.Y + nn.Y * lift, z + nn.Z * lift));
                    top.Add(new P3(v.X + nn.X * (lift + th), v.Y + nn.Y * (lift + th), z + nn.Z * (lift + th)));
                }
                // Without holes the top is one face. With holes it is drawn as a band from the
                // outer ring to each hole.
                if (r.Holes == null || r.Holes.Count == 0) sc.Face(top, face, true);
                else
                    // around the holes too, so a hole in the skin reads as a hole and not as a drawing of one
                    foreach (List<Pt2> h in r.Holes)
                    {
                        List<P3> inner = new List<P3>();
                        foreach (Pt2 v in h) inner.Add(new P3(v.X + nn.X * (lift + th), v.Y + nn.Y * (lift + th), r.ZAt(v.X, v.Y) + nn.Z * (lift + th)));
                        int m = Math.Min(top.Count, inner.Count);
                        // Pairs outer and hole points by proportional index over the smaller count
                        // m. With 8 outer and 4 hole points, step i = 1 joins top[2], top[4],
                        // inner[2] and inner[1].
                        for (int i = 0; i < m; i++) sc.Face(new[] { top[i * top.Count / m], top[(i + 1) % m * top.Count / m], inner[(i + 1) % m * inner.Count / m], inner[i * inner.Count / m] }, face, true);
                    }
                // Side walls close each piece from bottom to top, in the face colour at 80 %
                // brightness.
                for (int i = 0; i < top.Count; i++)
                {
                    int j = (i + 1) % top.Count;
                    sc.Face(new[] { bot[i], bot[j], top[j], top[i] }, Color.FromArgb((int)(face.R * 0.8), (int)(face.G * 0.8), (int)(face.B * 0.8)), true);
                }
                // Stops after 6000 pieces, matching the count asked for above.
                if (++n > 6000) break;
            }
            // The note under the roof card describes the drawn pattern.
            if (roofNote != null) roofNote.Text = MassRoofPattern.Summary(p);
        }
        /// <summary>
        /// The parameters as last read in OnChangedCore, used by the closing-line callbacks so they
        /// do not call Read on every paint.
        /// </summary>
        MassFormParameters padP;
        /// <summary>
        /// Cards and their base titles in screen order, filled once in the constructor and used by
        /// OnChanged for numbering.
        /// </summary>
        readonly List<System.Collections.Generic.KeyValuePair<Panel, string>> titled = new List<System.Collections.Generic.KeyValuePair<Panel, string>>();
        /// <summary>
        /// The last visibility each card got through Show; a card missing here counts as shown.
        /// </summary>
        readonly Dictionary<Panel, bool> shown = new Dictionary<Panel, bool>();
        /// <summary>
        /// One orbit shared by both 3D drawings and by PlaceAt, so both projections use the same
        /// angles.
        /// </summary>
        readonly Orbit orbit = new Orbit();
        /// <summary>
        /// The scene drawn last by DrawWorld or by Draw; only one of them is the current view (see
        /// PlaceAt).
        /// </summary>
        Scene3D worldScene, lastScene;
        /// <summary>
        /// Created on the first 3D draw. When a worker result arrives it asks for a redraw.
        /// </summary>
        LiveCache<MassGeo> geoCache;
        ClosingLinesEditor closing;
        /// <summary>
        /// Created on the first FrameOf call, again redrawing when a result arrives.
        /// </summary>
        LiveCache<BuildingFrame> frameCache;
        NumericUpDown nCW, nCD, nCH;
        Panel s0, sc, s1, s2, sBr, sPC, sTw, sg;
        Panel sCW, sSkirt, sOrg, sCustom, sAdd, sRoof;
        Label customNote, roofNote;
        CheckBox chkCReplace;
        NumericUpDown nSkX, nSkY, nSkH, nSkShift, nFacets;
        CheckBox chkMirror;
        ComboBox cAddFam, cAddCat, cAddEx, cAddPlace;
        NumericUpDown nAddSize, nAddX, nAddY, nAddRot;
        CheckBox chkAddBridge, chkAddPodium;
        ComboBox cAnchor;
        NumericUpDown nAddBrLevel, nAddBrW, nAddBrFl, nAddPodH, nAddPodM;
        NumericUpDown nWind, nBrSp, nPanW, nAnchN, nAnchT, nAnchV;
        /// <summary>
        /// Raised while code fills lists or sets selections, so the SelectedIndexChanged handlers
        /// skip their reloads.
        /// </summary>
        bool syncing;

        /// <summary>
        /// Shows the zoom bar under the preview.
        /// </summary>
        protected override bool ZoomBar { get { return true; } }
        protected override Orbit ViewOrbit { get { return orbit; } }
        /// <summary>True once a base point was picked in Revit. Otherwise the mass lands at the model origin.</summary>
        public bool HasBase { get { return baseSet; } }
        /// <summary>
        /// Set by SetBase and by SetCustom, never cleared here.
        /// </summary>
        bool baseSet;
        /// <summary>The base point picked in Revit; the mass is placed there.</summary>
        public void SetBase(double x, double y, double z) { basis.BaseX = x; basis.BaseY = y; basis.BaseZ = z; baseSet = true; SelectStatus("✓  " + Loc.T("Base point picked"), true); Changed(); }

        /// <summary>Your own shape: a Generic Model, picked back here, reshaped with the tool.</summary>
        public void SetCustom(string key, CustomMesh m, long source, double bx, double by, double bz)
        {
            // The picked shape's own base point becomes the placement point, replacing any earlier
            // pick.
            customKey = key; customName = m.Name; customSource = source; basis.BaseX = bx; basis.BaseY = by; basis.BaseZ = bz; baseSet = true;
            MassFormParameters p = Read();
            p.CustomKey = key; p.CustomName = m.Name; p.CustomSource = source; p.Family = 3;
            // The shape's measured size, rounded to centimetres: 31.456 m becomes 31.46.
            p.Width = Math.Round(m.W0, 2); p.Depth = Math.Round(m.D0, 2); p.Height = Math.Round(m.H0, 2);
            // At least 2.5 m, so a picked shape never starts with a lower floor height.
            p.FloorHeight = Math.Max(2.5, p.FloorHeight);
            LoadP(p); SelectStatus("✓  " + Loc.T("Your shape") + ": " + m.Name, true); Changed();
        }

        protected override bool CanBuildLive()
        {
            // a custom shape only comes back through its own button, so never build from a stale picture
            return Kind != 3 || CustomShapes.Get(customKey) != null;
        }

        /// <summary>
        /// Rebuilds the second-shape categories. With the family on None (fam −1) only "All" is
        /// listed.
        /// </summary>
        void FillAddCats()
        {
            syncing = true;
            try
            {
                int fam = cAddFam.SelectedIndex - 1;
                cAddCat.BeginUpdate(); cAddCat.Items.Clear(); cAddCat.Items.Add("All");
                if (fam >= 0) foreach (string c in MassFormModel.Categories)
                        if (MassFormModel.FamilyIndex(c) == fam) cAddCat.Items.Add(c);
                cAddCat.EndUpdate(); cAddCat.SelectedIndex = 0;
            }
            finally { syncing = false; }
        }
        /// <summary>
        /// Rebuilds the second-shape examples for the chosen family and category. An empty list
        /// gets a "-" placeholder, which Read does not accept as an example because it is not an
        /// Examples key.
        /// </summary>
        void FillAddExamples(string select)
        {
            syncing = true;
            try
            {
                int fam = cAddFam.SelectedIndex - 1;
                string only = cAddCat.SelectedIndex > 0 ? (string)cAddCat.SelectedItem : null;
                cAddEx.BeginUpdate(); cAddEx.Items.Clear();
                if (fam >= 0) foreach (string n in MassFormModel.Examples.Keys)
                    {
                        string c = MassFormModel.CategoryOf(n);
                        if (MassFormModel.FamilyIndex(c) != fam) continue;
                        if (only != null && c != only) continue;
                        cAddEx.Items.Add(n);
                    }
                if (cAddEx.Items.Count == 0) cAddEx.Items.Add("-");
                cAddEx.EndUpdate();
                int sel = select != null ? cAddEx.Items.IndexOf(select) : -1;
                cAddEx.SelectedIndex = Math.Max(0, sel);
            }
            finally { syncing = false; }
        }
        /// <summary>
        /// Restores the second-shape controls. A name that is not an example gives family None. The
        /// family is set under syncing, and the earlier syncing value is restored afterwards so a
        /// caller that was already syncing stays so.
        /// </summary>
        void LoadAdd(MassFormParameters p)
        {
            bool use = !string.IsNullOrEmpty(p.AddExample) && MassFormModel.Examples.ContainsKey(p.AddExample);
            int fi = use ? MassFormModel.FamilyIndex(MassFormModel.CategoryOf(p.AddExample)) + 1 : 0;
            bool s = syncing; syncing = true; try { cAddFam.SelectedIndex = fi; } finally { syncing = s; }
            FillAddCats(); FillAddExamples(use ? p.AddExample : null);
            // Clamped to the placement list, so an unknown placement value shows the first or last
            // entry.
            cAddPlace.SelectedIndex = Math.Max(0, Math.Min(cAddPlace.Items.Count - 1, p.AddPlace));
            // Size and bridge level are fractions shown as percent; the offsets are metres and
            // degrees.
            Set(nAddSize, p.AddSize * 100); Set(nAddX, p.AddX); Set(nAddY, p.AddY); Set(nAddRot, p.AddRot);
            chkAddBridge.Checked = p.AddBridge; Set(nAddBrLevel, p.AddBridgeLevel * 100); Set(nAddBrW, p.AddBridgeWidth); Set(nAddBrFl, p.AddBridgeFloors);
            chkAddPodium.Checked = p.AddPodium; Set(nAddPodH, p.AddPodiumHeight); Set(nAddPodM, p.AddPodiumMargin);
        }

        /// <summary>
        /// Reads the controls into Result when the dialog is accepted.
        /// </summary>
        protected override void OnAccept() { Result = Read(); }

        /// <summary>
        /// Draws the navigation hint at the bottom left: one line when it fits within the width
        /// less 20 pixels, otherwise two lines.
        /// </summary>
        static void TurnHint(Graphics g, Font f, Brush b, int w, int h)
        {
            string turn = Loc.T("Shift + middle button or drag: turn") + "  ·  " + Loc.T("view cube: sides and corners");
            string move = Loc.T("wheel: zoom  ·  middle button: move");
            if (g.MeasureString(turn + "  ·  " + move, f).Width <= w - 20) { g.DrawString(turn + "  ·  " + move, f, b, 10, h - 20); return; }
            g.DrawString(turn, f, b, 10, h - 34);
            g.DrawString(move, f, b, 10, h - 20);
        }

        /// <summary>Fills every control from the parameters.</summary>
        void LoadP(MassFormParameters p)
        {
            // The earlier Loading value is saved so nested calls do not clear it too soon. Every
            // control change below is then ignored by the handlers, and the single Changed at the
            // end does the update.
            bool was = Loading; Loading = true;
            orgMode = p.Organic != WorldOrganic.None;
            customKey = p.CustomKey ?? ""; customName = p.CustomName ?? ""; customSource = p.CustomSource;
            // Which Make entry to show: a custom key wins, then an organic kind, then a known
            // example's family, otherwise the stored Family clamped to 0..3. Family 7 with no
            // example gives 3.
            int show = !string.IsNullOrEmpty(p.CustomKey) ? 3
                     : orgMode ? 1
                     : !string.IsNullOrEmpty(p.Example) && MassFormModel.Examples.ContainsKey(p.Example) ? MassFormModel.FamilyIndex(MassFormModel.CategoryOf(p.Example))
                     : Math.Max(0, Math.Min(3, p.Family));
            // The categories are refilled only when Make actually changes, so an unchanged family
            // keeps its category filter.
            bool kindChanged = cKind.SelectedIndex != show; cKind.SelectedIndex = show; if (kindChanged) FillCategories();

            // Runs for every kind, so the free-form card is always consistent even while hidden.
            LoadOrg(p);
            Set(nCW, p.Width); Set(nCD, p.Depth); Set(nCH, p.Height); chkCReplace.Checked = p.CustomReplace;
            // The own-shape note reports whether a mesh is stored for these parameters.
            customNote.Text = CustomShapes.Has(p) ? "✓  " + p.CustomName : Loc.T("No shape picked yet.");
            // The foot values are fractions, shown as percent; the sideways shift is in metres.
            Set(nSkX, p.SkirtX * 100); Set(nSkY, p.SkirtY * 100); Set(nSkH, p.SkirtH * 100); Set(nSkShift, p.SkirtShift);
            Set(nFacets, p.Facets); chkMirror.Checked = p.MirrorCopies;
            LoadAdd(p);
            chkSmooth.Checked = p.SmoothFaces; chkWalls.Checked = p.FaceWalls;
            chkSlabs.Checked = p.Slabs; Set(nOFloor, p.FloorHeight); chkLevels.Checked = p.Levels; cParts.SelectedIndex = Math.Max(0, Math.Min(cParts.Items.Count - 1, p.FloorParts)); Set(nSetback, p.SlabSetback); Set(nMinPlate, p.MinPlate);
            chkCores.Checked = p.Cores; Set(nCoreW, p.CoreWidth); Set(nCoreD, p.CoreDepth); Set(nReach, p.CoreReach); chkCoreHoles.Checked = p.CoreHoles; chkCoreRoof.Checked = p.CoreToRoof; Set(nCoreOver, p.CoreOverRoof); chkCols.Checked = p.Columns; cGrid.SelectedIndex = Math.Max(0, Math.Min(cGrid.Items.Count - 1, p.GridKind)); Set(nGrid, p.GridSpacing); Set(nGridAng, p.GridAngle); Set(nColEdge, p.ColumnEdge); Set(nColSize, p.ColumnSize);
            // The roof pattern itself is restored here too, not just the tick.
            if (chkRoof != null) { chkRoof.Checked = p.RoofPattern; roofP = p.Roof; }
            // The engineering combos are clamped with Clamp, so a stored index beyond the list
            // selects its last entry.
            chkEng.Checked = p.Engineer; cSys.SelectedIndex = Clamp(p.StructSystem, cSys); cBldUse.SelectedIndex = Clamp(p.Occupancy, cBldUse); cConc.SelectedIndex = Clamp(p.ConcreteGrade, cConc);
            cCode.SelectedIndex = Clamp(p.WindCode, cCode); Set(nWind, p.WindSpeed); cTerrain.SelectedIndex = Clamp(p.Terrain, cTerrain);
            chkSub.Checked = p.Subsystem; Set(nBrSp, p.BracketSpacing); Set(nPanW, p.PanelWeight); Set(nAnchN, p.AnchorsPerBracket); cAnchor.SelectedIndex = Math.Max(0, Math.Min(cAnchor.Items.Count - 1, p.AnchorSystem)); Set(nAnchT, p.AnchorTension); Set(nAnchV, p.AnchorShear);
            chkOpenSkin.Checked = p.FacadeOpen;
            // Capped at the last plan shape for values past the list.
            cBase.SelectedIndex = Math.Min(cBase.Items.Count - 1, (int)p.Base);
            // A sculpt not in the table selects entry 0, built from the plan shape.
            cSculpt.SelectedIndex = Math.Max(0, Array.IndexOf(TowerSculpts, p.Sculpt));
            cPodium.SelectedIndex = (int)p.Podium; Set(nPodH, p.PodiumHeight); Set(nPodS, p.PodiumScale * 100);
            cCrown.SelectedIndex = (int)p.Crown; Set(nCrownH, p.CrownHeight); cCrownSkin.SelectedIndex = Math.Max(0, Math.Min(MassFormModel.CrownSkinNames.Length - 1, p.CrownSkin));
            Set(nPodTiers, p.PodiumTiers); Set(nPodSet, p.PodiumSetback);
            Set(nPodOX, p.PodiumOffsetX); Set(nPodOY, p.PodiumOffsetY); Set(nPodRot, p.PodiumRotation); Set(nPodRound, p.PodiumRound * 100);
            // Tube heights are clamped to 0..3; wing setback and block flare are fractions shown
            // as percent.
            cTubes.SelectedIndex = Math.Max(0, Math.Min(3, p.TubeStyle)); Set(nWing, p.WingSetback * 100); Set(nFlare, p.BlockFlare * 100);
            Set(nCopies, p.Copies); Set(nCopyGap, p.CopyGap);
            chkBridge.Checked = p.Skybridge; Set(nBridge, p.BridgeLevel * 100);
            chkCW.Checked = p.CurtainWall; Set(nMulSp, p.MullionSpacing); Set(nTrSp, p.TransomSpacing); Set(nMulW, p.MullionWidth); Set(nMulD, p.MullionDepth); chkMulPod.Checked = p.MullionsOnPodium;
            Set(nSCount, p.SCount); Set(nSFlow, p.SFlow * 100); Set(nSThick, p.SThick); Set(nSLift, p.SLift * 100); Set(nSBands, p.SBands);
            Set(nW, p.Width); Set(nD, p.Depth); Set(nSides, p.Sides); Set(nRound, p.Roundness * 100); Set(nStar, p.StarDepth * 100); Set(nSeed, p.Seed); Set(nRot, p.Rotation);
            Set(nH, p.Height); Set(nFloor, p.FloorHeight);
            cProfile.SelectedIndex = (int)p.Profile; Set(nTop, p.TopScale * 100); Set(nMid, p.MidScale * 100);
            Set(nWave, p.WaveAmp * 100); Set(nWaveN, p.WaveCount);
            Set(nTwist, p.Twist); cTwistCurve.SelectedIndex = (int)p.TwistCurve;
            Set(nLeanX, p.LeanX); Set(nLeanY, p.LeanY); chkLeanCurved.Checked = p.LeanCurved;
            Set(nRipple, p.Ripple * 100); Set(nLobes, p.Lobes); Set(nSpiral, p.Spiral);
            Set(nBlocks, p.Blocks); Set(nGap, p.BlockGap); Set(nShift, p.BlockShift);
            Set(nGardens, p.SkyGardens); Set(nGardenFloors, p.GardenFloors); Set(nNotch, p.Notch * 100);
            cSkin.SelectedIndex = (int)p.Skin;
            // The pattern is stored by name. A name not in Mullions.Names is parsed with FromName,
            // and that value is capped at the last entry.
            int pi = Array.IndexOf(Mullions.Names, p.Pattern);
            if (pi < 0) { MullionPattern e = Mullions.FromName(p.Pattern); pi = Math.Min(Mullions.Names.Length - 1, (int)e); }
            cPattern.SelectedIndex = Math.Max(0, pi);
            // the facade tool's patterns come back as their own entries after the panel fills
            int fpat = p.FacadePattern >= 0 ? Array.IndexOf(MassFormModel.FacadePatterns, (PatternType)p.FacadePattern) : -1;
            // A facade pattern found in the table selects its entry after the base names.
            // FacadePatterns[3] selects index 12 with 9 base names. Otherwise the base panel
            // pattern is clamped into the first group.
            cPanel.SelectedIndex = fpat >= 0 ? PanelNames.Length + fpat : Math.Max(0, Math.Min(PanelNames.Length - 1, (int)p.PanelPattern));
            Set(nDiv, p.Divisions); Set(nBands, p.Bands); Set(nMemW, p.MemberWidth); Set(nMemD, p.MemberDepth);
            cPanelCells.SelectedIndex = Math.Max(0, Math.Min(cPanelCells.Items.Count - 1, p.PanelCells));
            Set(nMinOpen, p.MinOpen * 100); Set(nMaxOpen, p.MaxOpen * 100);
            chkEditable.Checked = p.Editable; chkFloors.Checked = p.MassFloors; chkGeneric.Checked = p.AsGenericModel;
            cUse.SelectedIndex = Math.Max(0, Math.Min(cUse.Items.Count - 1, p.Use));
            Set(nSite, p.SiteArea); Set(nTarget, p.TargetGfa); Set(nMaxH, p.MaxHeight);
            chkCore.Checked = p.Core;
            // Materials are matched by name in each combo.
            SelectMaterial(cMass, p.MassMaterial); SelectMaterial(cSkinMat, p.SkinMaterial);
            // Loads the closing lines into the card; Read takes them back from it.
            closing.Load(p.CloseOn, p.CloseLines);
            // Restores Loading before Changed so the change is handled unless an outer caller
            // still holds Loading.
            Loading = was; Changed();
        }

        /// <summary>
        /// Sets the height that meets the target GFA according to TowerBrief.FitHeight, capped at
        /// the height box maximum. Without a target it only shows a message.
        /// </summary>
        void FitHeight()
        {
            MassFormParameters p = Read();
            if (p.TargetGfa <= 0) { MessageBox.Show(this, Loc.T("Type the target GFA first (Development brief and core)."), "Pelvatra"); return; }
            double h = TowerBrief.FitHeight(p);
            Set(nH, Math.Min((double)nH.Maximum, h));
            Changed();
        }

        /// <summary>Floor-by-floor areas from the plan, and the same set as a csv.</summary>
        void ShowFloors()
        {
            // One brief from the current controls feeds the grid, the note, the copy and the CSV
            // alike.
            TowerBrief b = TowerBrief.Of(Read());
            using (Form f = new Form())
            {
                Theme.Hook(f);
                f.Text = "Pelvatra - " + Loc.T("Floor-by-floor areas"); f.StartPosition = FormStartPosition.CenterParent;
                f.ShowIcon = false; f.MinimizeBox = false; f.Size = new Size(HiDpi.P(640), HiDpi.P(620));
                f.BackColor = Color.FromArgb(250, 249, 245);
                f.Font = new Font("Segoe UI", 9f);
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
                foreach (string col in new[] { "Floor", "Level (m)", "Gross (m²)", "Core (m²)", "Net (m²)", "Lift shafts" }) grid.Columns.Add(col, Loc.T(col));
                foreach (DataGridViewColumn cc in grid.Columns) cc.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // Rows run from the top floor down to the ground floor.
                for (int i = b.Floors.Count - 1; i >= 0; i--)
                {
                    TowerFloor fl = b.Floors[i];
                    grid.Rows.Add(fl.Number, fl.Z.ToString("0.00"), fl.Gross.ToString("#,0.0"), fl.Core.ToString("#,0.0"), fl.Net.ToString("#,0.0"), fl.LiftShafts);
                }
                // Totals cover every tower, while the rows above describe one tower; the note
                // explains this when there is more than one.
                grid.Rows.Add(Loc.T("Total"), "", b.Gfa.ToString("#,0"), b.CoreArea.ToString("#,0"), b.Nia.ToString("#,0"), b.Lifts);
                Label note = new Label { Dock = DockStyle.Top, Height = HiDpi.P(54), Padding = new Padding(HiDpi.P(12), HiDpi.P(8), HiDpi.P(12), 0), AutoEllipsis = true, Text = BriefLine(b) + (b.Towers > 1 ? "\n" + Loc.T("Totals are for") + " " + b.Towers + " " + Loc.T("towers; the rows are one tower.") : "") };
                FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = HiDpi.P(52), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(HiDpi.P(10)) };
                PillButton close = new PillButton { Text = Loc.T("Close"), Size = new Size(HiDpi.P(96), HiDpi.P(34)), Fill = Color.FromArgb(24, 24, 22), TextColor = Color.FromArgb(244, 239, 230) };
                PillButton csv = new PillButton { Text = Loc.T("Save as CSV"), Size = new Size(HiDpi.P(130), HiDpi.P(34)), Fill = Color.FromArgb(250, 249, 245), TextColor = Color.FromArgb(24, 24, 22), Border = Color.FromArgb(184, 151, 95) };
                PillButton copy = new PillButton { Text = Loc.T("Copy"), Size = new Size(HiDpi.P(96), HiDpi.P(34)), Fill = Color.FromArgb(250, 249, 245), TextColor = Color.FromArgb(24, 24, 22), Border = Color.FromArgb(226, 223, 214) };
                close.Click += delegate { f.Close(); };
                // Commas become tabs so the copy pastes into separate spreadsheet columns.
                // Clipboard failures are ignored.
                copy.Click += delegate { try { Clipboard.SetText(b.Csv().Replace(",", "\t")); } catch { } };
                csv.Click += delegate
                {
                    using (SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Tower floor areas.csv" })
                        if (dlg.ShowDialog(f) == DialogResult.OK) { try { File.WriteAllText(dlg.FileName, b.Csv(), new UTF8Encoding(true)); } catch (Exception e) { MessageBox.Show(f, e.Message, "Pelvatra"); } }
                };
                row.Controls.Add(close); row.Controls.Add(csv); row.Controls.Add(copy);
                f.Controls.Add(grid); f.Controls.Add(note); f.Controls.Add(row);
                // KeyPreview lets Escape close the window whichever control has focus.
                f.KeyPreview = true; f.KeyDown += delegate(object o, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// One-line brief for the floor table. Lifts appear only when there are any, zones only
        /// when more than one, and FAR and coverage only when FAR is above zero.
        /// </summary>
        static string BriefLine(TowerBrief b)
        {
            string s = b.Floors.Count + " " + Loc.T("floors") + "  ·  GFA " + b.Gfa.ToString("#,0") + " m²  ·  " + Loc.T("net") + " " + b.Nia.ToString("#,0") + " m²  ·  " + Loc.T("efficiency") + " " + (b.Efficiency * 100).ToString("0") + " %";
            if (b.Lifts > 0) s += "  ·  " + b.Lifts + " " + Loc.T("lifts") + (b.Zones > 1 ? " (" + b.Zones + " " + Loc.T("zones") + ")" : "");
            if (b.Far > 0) s += "  ·  FAR " + b.Far.ToString("0.00") + "  ·  " + Loc.T("coverage") + " " + (b.Coverage * 100).ToString("0") + " %";
            return s;
        }

        /// <summary>
        /// Fills the brief note from TowerBrief.Of. Warnings turn the text to the warning colour,
        /// and any exception shows its message in the note instead.
        /// </summary>
        void UpdateBrief(MassFormParameters p)
        {
            if (briefNote == null) return;
            try
            {
                TowerBrief b = TowerBrief.Of(p);
                List<string> lines = new List<string>();
                lines.Add(b.Floors.Count + " " + Loc.T("floors") + "  ·  GFA " + b.Gfa.ToString("#,0") + " m²");
                lines.Add(Loc.T("Net") + " " + b.Nia.ToString("#,0") + " m²  ·  " + Loc.T("efficiency") + " " + (b.Efficiency * 100).ToString("0") + " %" + (b.Units > 0 ? "  ·  ≈ " + b.Units.ToString("#,0") + " " + Loc.T(b.UnitName) : ""));
                if (p.Core && b.CoreW > 0) lines.Add(Loc.T("Core") + " " + b.CoreW.ToString("0.0") + " × " + b.CoreD.ToString("0.0") + " m  ·  " + b.Lifts + " " + Loc.T("lifts") + (b.Zones > 1 ? ", " + b.Zones + " " + Loc.T("zones") : "") + ", " + b.Stairs + " " + Loc.T("stairs"));
                if (b.Far > 0) lines.Add("FAR " + b.Far.ToString("0.00") + "  ·  " + Loc.T("site coverage") + " " + (b.Coverage * 100).ToString("0") + " %");
                foreach (string w in b.Warnings) lines.Add("⚠ " + Loc.T(w));
                briefNote.Text = string.Join("\n", lines.ToArray());
                briefNote.ForeColor = b.Warnings.Count > 0 ? Color.FromArgb(214, 160, 70) : Muted;
                // The note's height follows the wrapped text at its fixed width, plus 6 pixels.
                using (Graphics g = briefNote.CreateGraphics())
                    briefNote.Height = (int)Math.Ceiling(g.MeasureString(briefNote.Text, briefNote.Font, briefNote.Width).Height) + 6;
            }
            catch (Exception e) { briefNote.Text = e.Message; }
        }

        /// <summary>
        /// Builds a new parameter set from the controls, never reusing one. Percent boxes are
        /// divided by 100 and an unselected combo (−1) reads as 0. The engineering fields fall back
        /// to fixed defaults while their controls do not exist yet: concrete 2, wind 30, terrain 3,
        /// bracket spacing 1.5, panel weight 0.6, 2 anchors, tension 20 and shear 15.
        /// </summary>
        MassFormParameters Read()
        {
            // The selected index is cast to MullionPattern and stored by name; nothing selected
            // gives "Grid".
            string pat = cPattern.SelectedIndex >= 0 ? ((MullionPattern)cPattern.SelectedIndex).ToString() : "Grid";
            // Custom (entry 0) stores an empty example name.
            MassFormParameters p = new MassFormParameters { Example = cEx.SelectedIndex > 0 ? (string)cEx.SelectedItem : "",
                Base = (MassBase)Math.Max(0, cBase.SelectedIndex), Width = (double)nW.Value, Depth = (double)nD.Value, Sides = (int)nSides.Value, Roundness = (double)nRound.Value / 100,
                StarDepth = (double)nStar.Value / 100, Seed = (int)nSeed.Value, Rotation = (double)nRot.Value,
                Height = (double)nH.Value, FloorHeight = (double)nFloor.Value, Profile = (MassProfile)Math.Max(0, cProfile.SelectedIndex),
                TopScale = (double)nTop.Value / 100, MidScale = (double)nMid.Value / 100, WaveAmp = (double)nWave.Value / 100, WaveCount = (double)nWaveN.Value, Twist = (double)nTwist.Value, TwistCurve = (MassTwist)Math.Max(0, cTwistCurve.SelectedIndex),
                LeanX = (double)nLeanX.Value, LeanY = (double)nLeanY.Value, LeanCurved = chkLeanCurved.Checked, Ripple = (double)nRipple.Value / 100, Lobes = (int)nLobes.Value, Spiral = (double)nSpiral.Value,
                Blocks = (int)nBlocks.Value, BlockGap = (double)nGap.Value, BlockShift = (double)nShift.Value,
                SkyGardens = (int)nGardens.Value, GardenFloors = (int)nGardenFloors.Value, Notch = (double)nNotch.Value / 100,
                Skin = (MassSkin)Math.Max(0, cSkin.SelectedIndex), Pattern = pat, PanelPattern = (MassPanelPattern)(cPanel.SelectedIndex < PanelNames.Length ? Math.Max(0, cPanel.SelectedIndex) : 0),
                FacadePattern = cPanel.SelectedIndex >= PanelNames.Length ? (int)MassFormModel.FacadePatterns[cPanel.SelectedIndex - PanelNames.Length] : -1,
                PanelCells = Math.Max(0, cPanelCells.SelectedIndex),
                Divisions = (int)nDiv.Value, Bands = (int)nBands.Value, MemberWidth = (double)nMemW.Value, MemberDepth = (double)nMemD.Value,
                MinOpen = (double)nMinOpen.Value / 100, MaxOpen = (double)nMaxOpen.Value / 100,
                Sculpt = SculptAt(cSculpt.SelectedIndex),
                Podium = (MassPodium)Math.Max(0, cPodium.SelectedIndex), PodiumHeight = (double)nPodH.Value, PodiumScale = (double)nPodS.Value / 100,
                Crown = (MassCrown)Math.Max(0, cCrown.SelectedIndex), CrownHeight = (double)nCrownH.Value, CrownSkin = Math.Max(0, cCrownSkin.SelectedIndex),
                SCount = (int)nSCount.Value, SFlow = (double)nSFlow.Value / 100, SThick = (double)nSThick.Value, SLift = (double)nSLift.Value / 100, SBands = (int)nSBands.Value,
                Editable = chkEditable.Checked, MassFloors = chkFloors.Checked, AsGenericModel = chkGeneric.Checked, MassMaterial = MatName(cMass), SkinMaterial = MatName(cSkinMat), BaseX = basis.BaseX, BaseY = basis.BaseY, BaseZ = basis.BaseZ,
                PodiumTiers = (int)nPodTiers.Value, PodiumSetback = (double)nPodSet.Value,
                PodiumOffsetX = (double)nPodOX.Value, PodiumOffsetY = (double)nPodOY.Value, PodiumRotation = (double)nPodRot.Value, PodiumRound = (double)nPodRound.Value / 100,
                TubeStyle = Math.Max(0, cTubes.SelectedIndex), WingSetback = (double)nWing.Value / 100, BlockFlare = (double)nFlare.Value / 100,
                Copies = (int)nCopies.Value, CopyGap = (double)nCopyGap.Value, Skybridge = chkBridge.Checked, BridgeLevel = (double)nBridge.Value / 100,
                CurtainWall = chkCW.Checked, MullionSpacing = (double)nMulSp.Value, TransomSpacing = (double)nTrSp.Value,
                MullionWidth = (double)nMulW.Value, MullionDepth = (double)nMulD.Value, MullionsOnPodium = chkMulPod.Checked, Use = 0, SiteArea = 0, TargetGfa = 0, MaxHeight = 0, Core = false,
                SmoothFaces = chkSmooth.Checked, FaceWalls = chkWalls.Checked, Slabs = chkSlabs.Checked, Levels = chkLevels.Checked, FloorParts = Math.Max(0, cParts.SelectedIndex), SlabSetback = (double)nSetback.Value, MinPlate = (double)nMinPlate.Value, Cores = chkCores.Checked,
                CoreWidth = (double)nCoreW.Value, CoreDepth = (double)nCoreD.Value, CoreReach = (double)nReach.Value,
                CoreHoles = chkCoreHoles.Checked, CoreToRoof = chkCoreRoof.Checked, CoreOverRoof = (double)nCoreOver.Value,
                Columns = chkCols.Checked, GridKind = Math.Max(0, cGrid.SelectedIndex), GridSpacing = (double)nGrid.Value, GridAngle = (double)nGridAng.Value, ColumnEdge = (double)nColEdge.Value, ColumnSize = (double)nColSize.Value,
                Engineer = chkEng != null && chkEng.Checked, StructSystem = cSys != null ? Math.Max(0, cSys.SelectedIndex) : 0, Occupancy = cBldUse != null ? Math.Max(0, cBldUse.SelectedIndex) : 0,
                ConcreteGrade = cConc == null ? 2 : Math.Max(0, cConc.SelectedIndex), WindCode = cCode != null ? Math.Max(0, cCode.SelectedIndex) : 0, WindSpeed = nWind == null ? 30 : (double)nWind.Value,
                Terrain = cTerrain == null ? 3 : Math.Max(0, cTerrain.SelectedIndex), Subsystem = chkSub != null && chkSub.Checked, BracketSpacing = nBrSp == null ? 1.5 : (double)nBrSp.Value,
                PanelWeight = nPanW == null ? 0.6 : (double)nPanW.Value, AnchorsPerBracket = nAnchN == null ? 2 : (int)nAnchN.Value,
                AnchorSystem = cAnchor != null ? Math.Max(0, cAnchor.SelectedIndex) : 0, AnchorTension = nAnchT == null ? 20 : (double)nAnchT.Value, AnchorShear = nAnchV == null ? 15 : (double)nAnchV.Value, FacadeOpen = chkOpenSkin != null && chkOpenSkin.Checked,
                CloseOn = closing.On, CloseLines = closing.Lines };
            // The roof fields come from the tick and the stored designer result.
            p.RoofPattern = chkRoof != null && chkRoof.Checked; p.Roof = roofP;
            if (nSkX == null || cAddFam == null || nCW == null) return p;  // reached while the controls below are still being made
            p.SkirtX = (double)nSkX.Value / 100; p.SkirtY = (double)nSkY.Value / 100; p.SkirtH = (double)nSkH.Value / 100; p.SkirtShift = (double)nSkShift.Value;
            p.Facets = (int)nFacets.Value; p.MirrorCopies = chkMirror.Checked;
            // The family always follows Make, whatever example was loaded.
            p.Family = Kind;
            // Only a real example name counts: family None, an empty list or the "-" placeholder
            // all give an empty AddExample.
            p.AddExample = cAddFam.SelectedIndex > 0 && cAddEx.SelectedIndex >= 0 && MassFormModel.Examples.ContainsKey(cAddEx.SelectedItem as string ?? "") ? (string)cAddEx.SelectedItem : "";
            p.AddPlace = Math.Max(0, cAddPlace.SelectedIndex);
            p.AddSize = (double)nAddSize.Value / 100; p.AddX = (double)nAddX.Value; p.AddY = (double)nAddY.Value; p.AddRot = (double)nAddRot.Value;
            p.AddBridge = chkAddBridge.Checked; p.AddBridgeLevel = (double)nAddBrLevel.Value / 100; p.AddBridgeWidth = (double)nAddBrW.Value; p.AddBridgeFloors = (double)nAddBrFl.Value;
            p.AddPodium = chkAddPodium.Checked; p.AddPodiumHeight = (double)nAddPodH.Value; p.AddPodiumMargin = (double)nAddPodM.Value;
            p.CompBridges = basis.CompBridges; p.CompPodium = basis.CompPodium;  // carried over from the file, nothing here edits them
            // Own shape takes its size from the own-shape boxes and keeps the picked key, name and
            // source.
            if (Kind == 3)
            {
                p.CustomKey = customKey; p.CustomName = customName; p.CustomSource = customSource; p.CustomReplace = chkCReplace.Checked;
                p.Width = (double)nCW.Value; p.Depth = (double)nCD.Value; p.Height = (double)nCH.Value;
                // a bare shape with nothing else on it: no example, no base control, no podium, no skin, no frame
                p.Example = ""; p.Organic = WorldOrganic.None; p.Sculpt = SculptKind.None;
                p.Copies = 1; p.Podium = MassPodium.None; p.Crown = MassCrown.None; p.Blocks = 0; p.SkyGardens = 0;
                p.Skin = MassSkin.None; p.CurtainWall = false; p.Ripple = 0; p.WingSetback = 0; p.Base = MassBase.Rectangle;
                p.Slabs = p.Levels = p.Cores = p.Columns = false; p.FaceWalls = false; p.MassFloors = false;
            }
            // Organic forms overwrite the tower fields with the free-form card's values.
            if (Org) ReadOrg(p);
            return p;
        }

        /// <summary>
        /// Writes the free-form card into the parameters. Width, depth and height come from the
        /// kind's default size times the percent boxes: a 120 m default height at 80 % gives 96 m.
        /// The tower options are cleared.
        /// </summary>
        void ReadOrg(MassFormParameters r)
        {
            WorldOrganic k = OrgAt(cOrg.SelectedIndex);
            OrgSpec s = WorldMassModel.Spec(k);
            r.Organic = k; r.Example = "";
            r.OSize = (double)nOSize.Value / 100; r.OHeight = (double)nOHeight.Value / 100;
            r.O1 = (double)nO1.Value; r.O2 = (double)nO2.Value; r.O3 = (double)nO3.Value; r.O4 = (double)nO4.Value;
            r.O5 = (double)nO5.Value; r.O6 = (double)nO6.Value; r.O7 = (double)nO7.Value; r.O8 = (double)nO8.Value;
            r.OCount = (int)nOCount.Value; r.OBase = chkOBase.Checked; r.OSkin = chkOSkin.Checked;
            // The combo index plus one gives ODetail 1 to 3.
            r.ODetail = Math.Max(0, cODetail.SelectedIndex) + 1; r.Seed = (int)nOSeed.Value; r.Rotation = (double)nORot.Value;
            // The storey height comes from the building card, so the free-form frame uses that
            // box.
            r.FloorHeight = (double)nOFloor.Value;
            r.MemberWidth = (double)nOMemW.Value; r.MemberDepth = (double)nOMemD.Value;
            r.Width = s.Width * r.OSize; r.Depth = s.Depth * r.OSize; r.Height = s.Height * r.OHeight;
            r.Skin = MassSkin.None; r.CurtainWall = false; r.Podium = MassPodium.None; r.Crown = MassCrown.None;
            r.Copies = 1; r.Sculpt = SculptKind.None;
        }

        // ---------- drawing ----------
        protected override void Draw(Graphics g, int w, int h)
        {
            // Plan view is only for towers and boxes. Organic forms and own shapes stay in 3D even
            // with the box ticked.
            if (chkPlan.Checked && !Org && Kind != 3) { DrawPlan(g, w, h); return; }
            // Own shape with no stored mesh: only a centred hint is drawn, and the info line says
            // nothing is picked.
            if (Kind == 3 && CustomShapes.Get(customKey) == null)
            {
                using (Font f = new Font("Segoe UI", 10f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(210, 255, 255, 255)))
                {
                    // Measured with a wrap width of w − 60 so the hint wraps and can be centred.
                    SizeF sz = g.MeasureString(Loc.T("Model your shape as a Generic Model in Revit, then press \"Pick your shape in Revit\" on the left."), f, w - 60);
                    g.DrawString(Loc.T("Model your shape as a Generic Model in Revit, then press \"Pick your shape in Revit\" on the left."), f, b, new RectangleF((w - sz.Width) / 2, (h - sz.Height) / 2, sz.Width + 4, sz.Height + 4));
                }
                Info.Text = Loc.T("Your own shape: nothing picked yet");
                return;
            }
            MassFormParameters p = Read();
            // Organic forms draw through DrawWorld, which has its own ground, frame and
            // second-shape handling.
            if (p.Organic != WorldOrganic.None) { DrawWorld(g, w, h, p); return; }

            Scene3D sc = new Scene3D();
            Color tower = MatColor(cMass, Color.FromArgb(150, 186, 200));
            Color skinCol = MatColor(cSkinMat, Color.FromArgb(214, 202, 178));
            // The cosine and sine of the plan rotation are used only to turn the core outline
            // below.
            double ang = p.Rotation * Math.PI / 180, cr = Math.Cos(ang), sr = Math.Sin(ang);
            Func<P3, P3> rot = delegate(P3 q) { return q; };  // already in plan-local metres

            // At least one tower, even if Copies reads 0.
            int copies = Math.Max(1, p.Copies);
            // ground plane for shadow reference
            double ext = Math.Max(p.Width, p.Depth) * ((int)p.Podium != 0 ? Math.Max(0.9, p.PodiumScale * 0.6) : 0.9) + Math.Abs(p.LeanX) + Math.Abs(p.LeanY) + (copies - 1) * p.CopyGap / 2 + Math.Abs(p.PodiumOffsetX) + Math.Abs(p.PodiumOffsetY);
            sc.Face(new[] { new P3(-ext, -ext, 0), new P3(ext, -ext, 0), new P3(ext, ext, 0), new P3(-ext, ext, 0) },
                Color.FromArgb(70, 72, 70), true);
            // Marks the ground drawn so far as the underlay of the scene.
            sc.MarkUnderlay();

            // geometry comes from a worker so dragging the orbit keeps it smooth
            if (geoCache == null) geoCache = new LiveCache<MassGeo>(this, delegate { Redraw(); });
            bool stale;
            MassFormParameters gp = p;
            // The cache key is the serialized parameters, so any edit asks for new geometry. Until
            // the worker answers, an older result is shown with stale set, and an empty MassGeo is
            // used when there is none yet.
            MassGeo geo = geoCache.Get(SettingsStore.Serialize(p), delegate { return MakeGeo(gp); }, 150, out stale) ?? new MassGeo();
            BuildingFrame fr = FrameOf(p);
            // With a building frame the mass turns translucent, so floors, cores and columns show
            // through it.
            if (fr != null) tower = Color.FromArgb(70, tower);

            foreach (P3[] q in geo.Quads) { P3[] r = new P3[q.Length]; for (int i = 0; i < q.Length; i++) r[i] = rot(q[i]); sc.Face(r, tower, q.Length > 4); }
            DrawFrame(sc, fr, p);

            int skinN = 0;
            int skinCount = geo.PanelCount;
            // The skin is either a panel mesh or member lines, never both; skinN counts the lines
            // for the info text.
            if (geo.Panels != null)
            {
                Mesh3 m = new Mesh3();
                foreach (P3 q in geo.Panels.V) m.Add(rot(q));
                m.F.AddRange(geo.Panels.F);
                sc.Mesh(m, skinCol, true);
            }
            else if (geo.Skin != null) { skinN = geo.Skin.Count; foreach (Seg3 l in geo.Skin) sc.Line(rot(l.A), rot(l.B), Color.FromArgb(235, skinCol), 1.2f, false); }

            // glass curtain wall (mesh as thin glass lines)
            Color glass = Color.FromArgb(200, 40, 46, 52);
            // Curtain wall lines come already thinned by MakeGeo.
            foreach (Seg3 l in geo.Curtain) sc.Line(l.A, l.B, glass, 0.8f, false);

            try
            {
                // The core outline is drawn only for a single tower built from the plan shape,
                // with the core switched on. Its height is the floor count times the floor height,
                // at least 1.5 m: 30 floors at 3.5 m give 105 m.
                if (p.Core && p.Copies <= 1 && (int)p.Sculpt == 0)
                {
                    TowerBrief cb = TowerBrief.Of(p);
                    if (cb.CoreW > 0)
                    {
                        double hw = cb.CoreW / 2, hd = cb.CoreD / 2, topZ = cb.Floors.Count * Math.Max(1.5, p.FloorHeight);
                        Func<double, double, double, P3> wp = delegate(double x, double y, double z) { return new P3(x * cr - y * sr, x * sr + y * cr, z); };
                        double[][] c4 = new[] { new[] { -hw, -hd }, new[] { hw, -hd }, new[] { hw, hd }, new[] { -hw, hd } };
                        Color cc = Color.FromArgb(230, 222, 120, 60);
                        // For each corner it draws the bottom edge, the top edge and the vertical
                        // edge, twelve lines in all.
                        for (int i = 0; i < 4; i++)
                        {
                            double[] aa = c4[i], bb = c4[(i + 1) % 4];
                            sc.Line(wp(aa[0], aa[1], 0), wp(bb[0], bb[1], 0), cc, 1.4f, false);
                            sc.Line(wp(aa[0], aa[1], topZ), wp(bb[0], bb[1], topZ), cc, 1.4f, false);
                            sc.Line(wp(aa[0], aa[1], 0), wp(aa[0], aa[1], topZ), cc, 1.4f, false);
                        }
                    }
                }
            }
            catch { }

            // A failure in the closing lines is logged and the rest of the picture still renders.
            try { SkinLines(sc, p); } catch (Exception e) { Log.Write("mass lines: " + e.Message); }
            DrawRoofPattern(sc, p);

            // Recorded so PlaceAt projects clicks through this exact scene.
            lastScene = sc; worldScene = null;
            sc.Render(g, w, h, orbit.Az, orbit.El, false, 36);
            UpdateBrief(p);
            // editing readouts for this box mass: storeys and gross built floor area
            int floors;
            // GrossArea also returns the storey count shown in the info line.
            double area = MassFormModel.GrossArea(p, out floors);
            // A panel skin reports panels; a line skin reports members; no skin adds nothing.
            string panels = p.Skin == MassSkin.Panels ? "  ·  " + skinCount + " " + Loc.T("panels") : (skinN > 0 ? "  ·  " + skinN + " " + Loc.T("members") : "");
            Info.Text = (stale ? Loc.T("Updating the preview...") + "  ·  " : "") + Loc.T("Footprint") + " " + MassFormModel.FootprintArea(p).ToString("0") + " m²  ·  " + floors + " " + Loc.T("floors") + "  ·  GFA " + area.ToString("#,0") + " m²" + panels + (geo.Note != null ? "  ·  " + Loc.T("skin simplified for Revit") : "");
            using (Font f = new Font("Segoe UI", 8f)) using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 255, 255, 255))) TurnHint(g, f, b, w, h);
        }

        /// <summary>
        /// The worker's finished preview. Quads holds the mass faces, including the second shape
        /// and shared extras. The skin is either the Panels mesh or Skin lines. Curtain holds the
        /// curtain wall lines. Note is set when the skin was simplified, and Lift is the height of
        /// a shared podium.
        /// </summary>
        sealed class MassGeo
        {
            public List<P3[]> Quads = new List<P3[]>();
            public Mesh3 Panels;
            public int PanelCount;
            public List<Seg3> Skin, Curtain = new List<Seg3>();
            public string Note;
            public double Lift;
        }

        /// <summary>One finished preview, built here on the worker: the mass, the second shape and where it stands, the skin and the curtain lines.</summary>
        static MassGeo MakeGeo(MassFormParameters p)
        {
            // Each part is built in its own try, so a failure in one (logged) leaves the others in
            // the preview.
            MassGeo geo = new MassGeo();
            try { geo.Quads = MassFormModel.PreviewQuads(p) ?? new List<P3[]>(); }
            catch (Exception e) { Log.Write("Mass preview: " + e.Message); }
            try
            {
                double tw, td, th, lift;
                MassFormParameters add = MassFormModel.AddOnOf(p, out tw, out td, out th, out lift);
                if (add != null)
                {
                    // the first mass goes up onto the shared podium, if there is one
                    if (lift > 0) foreach (P3[] a in geo.Quads) for (int i = 0; i < a.Length; i++) a[i] = new P3(a[i].X, a[i].Y, a[i].Z + lift);
                    foreach (P3[] a in MassFormModel.PreviewQuads(add))
                    {
                        P3[] r = new P3[a.Length];
                        // The second shape's faces are moved by the offset and height AddOnOf
                        // returned.
                        for (int i = 0; i < a.Length; i++) r[i] = new P3(a[i].X + tw, a[i].Y + td, a[i].Z + th);
                        geo.Quads.Add(r);
                    }
                    // the bridge and the shared podium, from the same lists the build uses
                    geo.Lift = lift;
                    double[] bw, bx;
                    // Composition gives the bridge and podium data. They are wrapped in a fresh
                    // single-copy set, so SharedExtras builds only those blocks and not the whole
                    // mass again.
                    MassFormModel.Composition(p, out bw, out bx);
                    MassFormParameters onOwn = new MassFormParameters { CompBridges = bw, CompPodium = bx, Copies = 1 };
                    foreach (MassBlock br in MassFormModel.SharedExtras(onOwn))
                    {
                        // Each extra block becomes its wall quads between the bottom and top rings
                        // plus a top cap, all raised by the shared podium lift.
                        int n = br.Bottom.Count;
                        for (int i = 0; i < n; i++)
                        {
                            int j = (i + 1) % n;
                            geo.Quads.Add(new[] { Up(br.Bottom[i], lift), Up(br.Bottom[j], lift), Up(br.Top[j], lift), Up(br.Top[i], lift) });
                        }
                        P3[] top = new P3[n];
                        for (int i = 0; i < n; i++) top[i] = Up(br.Top[i], lift);
                        geo.Quads.Add(top);
                    }
                }
            }
            catch (Exception e) { Log.Write("Mass preview (second shape): " + e.Message); }
            try
            {
                // The body gets a panel mesh only when the skin is panels on a plan-built tower. A
                // crown with panels also needs the mesh. Other skins, including panels on a
                // sculpted tower, become member lines through FitSkin.
                MassSkin crown = MassFormModel.CrownSkinKind(p);
                bool worldPanels = p.Skin == MassSkin.Panels && p.Sculpt == SculptKind.None;
                if (worldPanels || crown == MassSkin.Panels) geo.Panels = MassFormModel.Panels(p, out geo.PanelCount);
                if ((p.Skin != MassSkin.None && !worldPanels) || (crown != MassSkin.None && crown != MassSkin.Panels))
                {
                    geo.Skin = MassFormModel.ForCopies(p, MassFormModel.FitSkin(p, out geo.Note));
                }
            }
            catch (Exception e) { Log.Write("Mass preview skin: " + e.Message); }
            try
            {
                // More than 3500 lines are thinned to 3500 evenly spaced ones: 7000 lines give a
                // step of 2, so every second line is kept.
                List<Seg3> curtain = MassFormModel.CurtainLines(p, 3500);
                if (curtain.Count > 3500)
                {
                    List<Seg3> thin = new List<Seg3>(3500);
                    double step = (double)curtain.Count / 3500;
                    for (int i = 0; i < 3500; i++) thin.Add(curtain[Math.Min(curtain.Count - 1, (int)(i * step))]);
                    curtain = thin;
                }
                geo.Curtain = curtain;
            }
            catch (Exception e) { Log.Write("Mass preview lines: " + e.Message); }
            return geo;
        }

        /// <summary>
        /// The same point raised by dz.
        /// </summary>
        static P3 Up(P3 q, double dz) { return new P3(q.X, q.Y, q.Z + dz); }

        /// <summary>Draws the world mass and everything the world settings modify that the preview can show truthfully:
        /// all parts of the package together, members and panels, the building frame, the roof pattern and the second shape.
        /// The tower options (podium, crown, skin, twin) play no part in it.</summary>
        void DrawWorld(Graphics g, int w, int h, MassFormParameters p)
        {
            // Colours come from the chosen materials, with fixed fallbacks.
            Scene3D sc = new Scene3D();
            Color shell = MatColor(cMass, Color.FromArgb(220, 216, 206));
            Color frame = MatColor(cSkinMat, Color.FromArgb(214, 202, 178));
            OrgMass m;
            // A failure to build the world mass shows its message in the info line and draws
            // nothing.
            try { m = MassFormModel.World(p); }
            catch (Exception e) { Info.Text = e.Message; return; }

            // The bounding box is taken from the quads at 40 steps; no quads at all ends the draw.
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            foreach (P3[] qq in WorldMassModel.Quads(m, 40))
                foreach (P3 q in qq) { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
            if (x0 > x1) return;
            // The ground square's half-size is 0.62 × the larger span plus 5 m, around the centre
            // of the box, set 5 cm below zero. An 80 m span gives 54.6 m.
            double ext = Math.Max(x1 - x0, y1 - y0) * 0.62 + 5, cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            sc.Face(new[] { new P3(cx - ext, cy - ext, -0.05), new P3(cx + ext, cy - ext, -0.05), new P3(cx + ext, cy + ext, -0.05), new P3(cx - ext, cy + ext, -0.05) }, Color.FromArgb(70, 72, 70), true);
            sc.MarkUnderlay();

            // the four organic materials as shaded colours: structure, members, links, point
            Color frameCol = Color.FromArgb(150, 178, 196), linkCol = Color.FromArgb(196, 190, 178), pointCol = Color.FromArgb(96, 140, 168);
            // Computed from this mass's own parameters, so the floors and cores follow the organic
            // form.
            BuildingFrame fr = FrameOf(p); // the building as well, on this mass's own plates and cores
            // A frame dims the shell and structure so it can be seen inside.
            if (fr != null) { shell = Color.FromArgb(70, shell); frameCol = Color.FromArgb(60, frameCol); }
            List<P3[]> faces = new List<P3[]>();
            foreach (OrgLoft l in m.Lofts)
            {
                faces.Clear();
                WorldMassModel.LoftQuads(l, faces, true);
                // Material 1 is structure, 2 is links, 3 is point; anything else takes the shell
                // colour.
                Color c = l.Mat == 1 ? frameCol : l.Mat == 2 ? linkCol : l.Mat == 3 ? pointCol : shell;
                foreach (P3[] q in faces) sc.Face(q, c, q.Length > 4);
            }
            foreach (OrgRevolve r in m.Revolves)
            {
                faces.Clear();
                WorldMassModel.RevolveQuads(r, faces, 40);
                Color c = r.Mat == 1 ? frameCol : r.Mat == 2 ? linkCol : r.Mat == 3 ? pointCol : shell;
                foreach (P3[] q in faces) sc.Face(q, c, q.Length > 4);
            }
            // the facade structure of the same generator, where the kind has one
            if (p.OSkin)
            {
                // Up to 1600 members are drawn as beams, more as thin lines. The beam section is
                // the mean of member width and depth, at least 0.05 m: 0.3 and 0.5 give 0.4.
                bool whole = m.Members.Count <= 1600;
                double section = Math.Max(0.05, (p.MemberWidth + p.MemberDepth) / 2);
                foreach (Seg3 s in m.Members)
                {
                    if (whole) sc.Beam(s.A, s.B, section, frame);
                    else sc.Line(s.A, s.B, Color.FromArgb(235, frame), 1f, false);
                }
            }
            DrawFrame(sc, fr, p);

            // The roof pattern is drawn the same way as on towers.
            DrawRoofPattern(sc, p);

            // the second shape and the blocks modify the world mass like any other example, only standing on that one;
            // drawn here on the mass the picture is already on, through the same mesh kinds the build uses (no Revit).
            try
            {
                // AddOnOf returns null when no second shape is set, and then nothing below is
                // drawn.
                double bx, by, bz, lift;
                MassFormParameters add = MassFormModel.AddOnOf(p, out bx, out by, out bz, out lift);
                if (add != null)
                {
                    Color c = Color.FromArgb(205, 196, 180);
                    foreach (P3[] q in MassFormModel.PreviewQuads(add))
                    {
                        P3[] r = new P3[q.Length];
                        for (int i = 0; i < q.Length; i++) r[i] = new P3(q[i].X + bx, q[i].Y + by, q[i].Z + bz + lift * 0);
                        sc.Face(r, c, q.Length > 4);
                    }
                    double[] cw2, cp2;
                    MassFormModel.Composition(p, out cw2, out cp2);
                    MassFormParameters bp = new MassFormParameters { CompBridges = cw2, CompPodium = cp2, Copies = 1 };
                    foreach (MassBlock blk in MassFormModel.SharedExtras(bp))
                        sc.Prism(blk.Bottom, blk.Top, Color.FromArgb(190, 186, 176));
                    // While placing, a 6 m gold cross marks the second shape's centre just above
                    // the ground.
                    if (placing)
                    {
                        P3 pt = new P3(bx, by, 0);
                        sc.Line(new P3(pt.X - 3, pt.Y, pt.Z + 0.1), new P3(pt.X + 3, pt.Y, pt.Z + 0.1), Color.FromArgb(240, 200, 90), 2, false);
                        sc.Line(new P3(pt.X, pt.Y - 3, pt.Z + 0.1), new P3(pt.X, pt.Y + 3, pt.Z + 0.1), Color.FromArgb(240, 200, 90), 2, false);
                    }
                }
            }
            catch (Exception e) { Log.Write("second shape preview: " + e.Message); }

            // Recorded so PlaceAt projects clicks through this scene.
            worldScene = sc;
            sc.Render(g, w, h, orbit.Az, orbit.El, false, 36);
            double ta, gf;
            int topFloor;
            // The footprint, the approximate GFA and the top floor come from the model, not from
            // the drawn quads.
            MassFormModel.WorldMeasures(p, out ta, out gf, out topFloor);
            Info.Text = Loc.T("Height") + " " + WorldMassModel.Top(m).ToString("0.#") + " m  ·  " + Loc.T("Footprint") + " " + ta.ToString("#,0") + " m²  ·  ≈ GFA " + gf.ToString("#,0") + " m²"
                + (p.OSkin && m.Members.Count > 0 ? "  ·  " + m.Members.Count + " " + Loc.T("members") : "")
                + (fr != null && (fr.Cores.Count > 0 || fr.Columns.Count > 0) ? "  ·  " + (fr.Cores.Count > 0 ? fr.Cores.Count + " " + Loc.T("cores") : "") + (fr.Cores.Count > 0 && fr.Columns.Count > 0 ? ", " : "") + (fr.Columns.Count > 0 ? fr.Columns.Count.ToString("#,0") + " " + Loc.T("columns") : "") : "");
            using (Font f = new Font("Segoe UI", 8f)) using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 255, 255, 255))) TurnHint(g, f, b, w, h);
        }

        // footprint dragging in plan view: the tower and the podium each move on their own
        List<List<Pt2>> TowerFeet(MassFormParameters p)
        {
            // One footprint per tower copy: the base outline at 64 points, placed on the ground
            // and shifted by that copy's offset. Bundled tubes use their overall rectangle, so a
            // click anywhere in the bundle selects it.
            List<List<Pt2>> all = new List<List<Pt2>>();
            bool circ;
            List<Pt2> baseOut = MassFormModel.SectionBase(p, 64, out circ);
            foreach (P3 off in MassFormModel.CopyOffsets(p))
            {
                List<Pt2> foot = new List<Pt2>();
                if (p.Base == MassBase.BundledTubes)  // the whole bundle as one rectangle
                {
                    double hw = p.Width / 2, hd = p.Depth / 2;
                    Pt2[] sq = { new Pt2(-hw, -hd), new Pt2(hw, -hd), new Pt2(hw, hd), new Pt2(-hw, hd) };
                    foreach (Pt2 c in sq) { P3 x = MassFormModel.Place(p, c, 0, 0); foot.Add(new Pt2(x.X + off.X, x.Y + off.Y)); }
                }
                else foreach (Pt2 q in baseOut) { P3 x = MassFormModel.Place(p, q, 0, 0); foot.Add(new Pt2(x.X + off.X, x.Y + off.Y)); }
                all.Add(foot);
            }
            return all;
        }
        /// <summary>
        /// Only ground-level podium tiers, whose bottom sits at z 0.01 or lower, can be clicked and
        /// drawn in plan.
        /// </summary>
        List<List<Pt2>> PodiumFeet(MassFormParameters p)
        {
            List<List<Pt2>> all = new List<List<Pt2>>();
            foreach (MassBlock blk in MassFormModel.PodiumBlocks(p))
            {
                if (blk.Bottom[0].Z > 0.01) continue;  // an upper podium tier, not the one on the ground
                List<Pt2> foot = new List<Pt2>();
                foreach (P3 c in blk.Bottom) foot.Add(new Pt2(c.X, c.Y));
                all.Add(foot);
            }
            return all;
        }

        /// <summary>
        /// Metres to screen pixels, with screen Y pointing down. With scale 4 and origin (300,
        /// 200), the point (10, 5) lands at (340, 180). PlanWorld is the exact inverse.
        /// </summary>
        PointF PlanPt(Pt2 q) { return new PointF(plOx + (float)(q.X * plSc), plOy - (float)(q.Y * plSc)); }
        Pt2 PlanWorld(PointF m) { return new Pt2((m.X - plOx) / plSc, (plOy - m.Y) / plSc); }

        /// <summary>
        /// Flat plan of the tower copies and the podium, with a metre grid, the selection and the
        /// offset readout.
        /// </summary>
        void DrawPlan(Graphics g, int w, int h)
        {
            MassFormParameters p = Read();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var tower = TowerFeet(p);
            var pod = PodiumFeet(p);
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var f in tower) foreach (Pt2 q in f) { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
            foreach (var f in pod) foreach (Pt2 q in f) { x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X); y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y); }
            // No footprints gives an empty bounding box, and nothing is drawn.
            if (x0 > x1) return;
            // The view fits itself only when no drag is running, so the picture does not jump
            // under the pointer. The margin is 1.25 × the larger span plus 10 m. A 60 m span in an
            // 800 × 540 view gives 85 m and a scale of min(9.4, 5.9) = 5.9 px/m, before the zoom
            // bar adjusts it.
            if (!planDrag)
            {
                double ext = Math.Max(x1 - x0, y1 - y0) * 1.25 + 10;
                plSc = (float)(Math.Min(w / ext, (h - 40) / ext));
                plOx = (float)(w / 2 - (x0 + x1) / 2 * plSc);
                plOy = (float)((h - 20) / 2 + (y0 + y1) / 2 * plSc);
                PreviewView.Apply(w, h, ref plSc, ref plOx, ref plOy);
            }
            // grid
            using (Pen gp = new Pen(Color.FromArgb(40, 255, 255, 255), 1f))
            {
                if (plSc <= 1e-6 || double.IsInfinity(plSc) || double.IsNaN(plSc)) return;  // a wild zoom or view-size change must not freeze the draw loop
                double step = 5;
                // The grid step starts at 5 m and doubles until lines are at least 14 pixels
                // apart, at most 60 times. At 1.5 px/m, 5 m is 7.5 px, so it grows to 10 m (15
                // px).
                for (int guard = 0; guard < 60 && step * plSc < 14; guard++) step *= 2;
                // The world rectangle seen on screen, from the bottom-left and top-right corners.
                Pt2 wlo = PlanWorld(new PointF(0, h)), whi = PlanWorld(new PointF(w, 0));
                // More than 2000 lines in either direction skips the grid.
                if ((whi.X - wlo.X) / step > 2000 || (whi.Y - wlo.Y) / step > 2000) return;
                for (double v = Math.Floor(wlo.X / step) * step; v < whi.X; v += step)
                {
                    PointF a = PlanPt(new Pt2(v, 0)); g.DrawLine(gp, a.X, 0, a.X, h);
                }
                for (double v = Math.Floor(wlo.Y / step) * step; v < whi.Y; v += step)
                {
                    PointF a = PlanPt(new Pt2(0, v)); g.DrawLine(gp, 0, a.Y, w, a.Y);
                }
            }
            // The podium is drawn before the towers so they sit on top of it; the selected one
            // gets a gold, thicker outline.
            Color col = MatColor(cMass, Color.FromArgb(150, 186, 200));
            // podium first (below)
            using (SolidBrush b = new SolidBrush(Color.FromArgb(selKind == 2 ? 200 : 150, 120, 118, 110)))
            using (Pen pn = new Pen(selKind == 2 ? Gold : Color.FromArgb(180, 230, 226, 216), selKind == 2 ? 2.5f : 1.2f))
                foreach (var f in pod) { PointF[] pt = f.ConvertAll(PlanPt).ToArray(); if (pt.Length >= 3) { g.FillPolygon(b, pt); g.DrawPolygon(pn, pt); } }
            for (int i = 0; i < tower.Count; i++)
            {
                bool selC = selKind == 1 && selCopy == i;
                PointF[] pt = tower[i].ConvertAll(PlanPt).ToArray();
                if (pt.Length < 3) continue;
                using (SolidBrush b = new SolidBrush(Color.FromArgb(selC ? 235 : 200, col))) g.FillPolygon(b, pt);
                using (Pen pn = new Pen(selC ? Gold : Color.FromArgb(220, 255, 255, 255), selC ? 2.5f : 1.2f)) g.DrawPolygon(pn, pt);
            }
            // centre marks
            PointF ctr = PlanPt(new Pt2(0, 0));
            // The gold cross marks the plan origin, where the tower stands with no podium offset.
            using (Pen pn = new Pen(Gold, 1.4f)) { g.DrawLine(pn, ctr.X - 7, ctr.Y, ctr.X + 7, ctr.Y); g.DrawLine(pn, ctr.X, ctr.Y - 7, ctr.X, ctr.Y + 7); }
            using (Font f = new Font("Segoe UI", 8.5f)) using (SolidBrush b = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
            {
                // The top line says what is selected and, for twin towers, which one, counting
                // from 1.
                string sel = selKind == 1 ? Loc.T("Selected: tower") + (tower.Count > 1 ? " " + (selCopy + 1) : "") + "  ·  " + Loc.T("drag to move it on the podium")
                          : selKind == 2 ? Loc.T("Selected: podium") + "  ·  " + Loc.T("drag to move it under the tower")
                          : Loc.T("Click the tower or the podium to select it, then drag");
                g.DrawString(sel, f, b, 10, 8);
                // The bottom line reports the tower's offset from the podium centre and, for
                // copies, the gap between towers.
                string note = (int)p.Podium != 0 ? Loc.T("Tower off the podium centre") + "  X " + p.PodiumOffsetX.ToString("0.0") + " m  ·  Y " + p.PodiumOffsetY.ToString("0.0") + " m" : Loc.T("No podium: choose one to place the tower on it");
                if (tower.Count > 1) note += "  ·  " + Loc.T("between the towers") + " " + p.CopyGap.ToString("0.0") + " m";
                g.DrawString(note, f, b, 10, h - 22);
            }
            Info.Text = Loc.T("Plan view") + "  ·  " + Loc.T("Footprint") + " " + MassFormModel.FootprintArea(p).ToString("0") + " m²";
        }

        /// <summary>
        /// Even-odd ray test: every edge that crosses the point's height to its right flips the
        /// result. An edge with both ends on the same side of q.Y fails the first test, so a
        /// horizontal edge never reaches the division.
        /// </summary>
        static bool Inside(List<Pt2> poly, Pt2 q)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (poly[i].Y > q.Y != poly[j].Y > q.Y && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }
        /// <summary>
        /// Tower copies are tested before the podium, so a click on a tower standing over the
        /// podium selects the tower. A drag starts only when something was hit.
        /// </summary>
        void PlanDown(Point m)
        {
            MassFormParameters p = Read();
            Pt2 q = PlanWorld(m);
            selKind = 0;
            var tower = TowerFeet(p);
            for (int i = 0; i < tower.Count; i++) if (Inside(tower[i], q)) { selKind = 1; selCopy = i; break; }
            if (selKind == 0) foreach (var f in PodiumFeet(p)) if (Inside(f, q)) { selKind = 2; break; }
            planDrag = selKind != 0; dragLast = m;
            Redraw();
        }
        /// <summary>
        /// Moves the selection by the pointer's travel since the last event. With nothing being
        /// dragged it only shows the hand cursor.
        /// </summary>
        void PlanMove(Point m)
        {
            if (!planDrag || selKind == 0)
            {
                Preview.Cursor = Cursors.Hand;
                return;
            }
            MassFormParameters p = Read();
            // Pixels to metres, with Y flipped because screen Y points down.
            double dx = (m.X - dragLast.X) / plSc, dy = -(m.Y - dragLast.Y) / plSc;
            dragLast = m;
            // Turned by −Rotation into the tower's own axes, where offsets and the copy gap are
            // measured. At Rotation 90, a drag of 2 m along X gives wdx 0 and wdy −2.
            double a = -p.Rotation * Math.PI / 180;
            double wdx = dx * Math.Cos(a) - dy * Math.Sin(a), wdy = dx * Math.Sin(a) + dy * Math.Cos(a);
            int copies = Math.Max(1, p.Copies);
            // The copy's slot counted from the middle: three towers sit at −1, 0 and 1, two towers
            // at −0.5 and 0.5.
            double slot = selCopy - (copies - 1) / 2.0;
            // The boxes are set under syncing; one Changed follows the batch.
            syncing = true;
            try
            {
                // Dragging an outer copy changes the gap by wdx / slot, never below 5 m. Slot 0.5
                // moved 1 m widens the gap by 2 m. The middle or only tower moves its podium
                // offset. Dragging the podium moves the offset the other way, because the offset
                // is the tower's position relative to the podium.
                if (selKind == 1 && copies > 1 && Math.Abs(slot) > 0.01) Set(nCopyGap, Math.Max(5, p.CopyGap + wdx / slot));
                else if (selKind == 1 && p.Podium != MassPodium.None) { Set(nPodOX, p.PodiumOffsetX + wdx); Set(nPodOY, p.PodiumOffsetY + wdy); }
                else if (selKind == 2) { Set(nPodOX, p.PodiumOffsetX - wdx); Set(nPodOY, p.PodiumOffsetY - wdy); }
            }
            finally { syncing = false; }
            Changed();
        }

        /// <summary>The closing lines drawn on the panel skin, just off its surface.</summary>
        void SkinLines(Scene3D sc, MassFormParameters p)
        {
            // Drawn only for a panel skin on a plan-built, non-organic mass with closing lines
            // switched on.
            if (!p.CloseOn || p.Skin != MassSkin.Panels || p.Organic != WorldOrganic.None || p.Sculpt != SculptKind.None) return;
            double vw, vh;
            MassFormModel.CloseSurface(p, out vw, out vh);
            // The lines are laid out on the unrolled skin, vw metres around by vh metres up.
            var lines = ClosingLinesEditor.Placed(p.CloseOn, p.CloseLines, vw, vh);
            if (lines.Count == 0) return;
            List<Pt2> ring = MassFormModel.SkinRing(p);
            foreach (List<Pt2> ln in lines)
            {
                P3 prev = default(P3);
                bool have = false;
                foreach (Pt2 q in ln)
                {
                    // u is the share of the perimeter and t the share of the height, kept in [0,
                    // 1]. Each point sits off the surface along its normal by 0.6 × member depth,
                    // at least 0.25 m: a depth of 0.5 gives 0.3 m.
                    double u = q.X / vw, t = Math.Max(0, Math.Min(1, q.Y / vh));
                    P3 pt = MassFormModel.Surface(p, ring, u, t) + MassFormModel.Normal(p, ring, u, t) * Math.Max(0.25, p.MemberDepth * 0.6);
                    if (have) sc.Line(prev, pt, ClosingLinesEditor.LineGold, 2.6f, false);
                    prev = pt;
                    have = true;
                }
            }
        }

        // ---------- the tool's own designer on the mass preview ----------
        double[] SkinCorners(MassFormParameters q, out double around)
        {
            // acc[i] is the running perimeter length up to point i, and around is the full
            // perimeter.
            List<Pt2> ring = MassFormModel.SkinRing(q);
            int n = ring.Count;
            double[] acc = new double[n + 1];
            for (int i = 0; i < n; i++) acc[i + 1] = acc[i] + Math.Sqrt((ring[(i + 1) % n].X - ring[i].X) * (ring[(i + 1) % n].X - ring[i].X) + (ring[(i + 1) % n].Y - ring[i].Y) * (ring[(i + 1) % n].Y - ring[i].Y));
            around = acc[n];
            // only the real corners: a turn of more than 18° counts; none or too many fall back to quarters
            List<double> c = new List<double>();
            // The turn at each point is wrapped into −π..π with IEEERemainder; more than π/10
            // (18°) counts as a corner. A rectangle's 90° corners all count.
            for (int i = 0; i < n; i++)
            {
                Pt2 a = ring[(i - 1 + n) % n], b = ring[i], d = ring[(i + 1) % n];
                double d1 = Math.Atan2(b.Y - a.Y, b.X - a.X), d2 = Math.Atan2(d.Y - b.Y, d.X - b.X);
                if (Math.Abs(Math.IEEERemainder(d2 - d1, 2 * Math.PI)) > Math.PI / 10) c.Add(acc[i]);
            }
            // With no corner, or more than 24, the perimeter is split into quarters: 200 m around
            // gives 0, 50, 100 and 150.
            if (c.Count == 0 || c.Count > 24) { c.Clear(); for (int i = 0; i < 4; i++) c.Add(around * i / 4); }
            return c.ToArray();
        }
        /// <summary>
        /// Storey heights from the ground up at the floor height (at least 1.5 m), plus the top
        /// when it falls between steps. A 10 m height at 4 m floors gives 0, 4, 8 and 10.
        /// </summary>
        double[] SkinFloors(MassFormParameters q)
        {
            List<double> r = new List<double>();
            double step = Math.Max(1.5, q.FloorHeight), h = Math.Max(1, q.Height);
            for (double z = 0; z <= h + 1e-6; z += step) r.Add(z);
            if (r.Count == 0 || Math.Abs(r[r.Count - 1] - h) > 0.01) r.Add(h);
            return r.ToArray();
        }
        /// <summary>The faces and floors of the skin with their metre readout and lines fitted to snap to.</summary>
        void SkinBackdrop(Graphics g, Func<double, double, PointF> P)
        {
            // Uses the last read parameters, or the starting ones before the first change.
            MassFormParameters p = padP ?? basis;
            double hh = Math.Max(1, p.Height), around;
            double[] xs = SkinCorners(p, out around), zs = SkinFloors(p);
            using (Font f = new Font("Segoe UI", 8f))
            using (Pen grid = new Pen(Color.FromArgb(38, 255, 255, 255), 1f))
            using (Pen strong = new Pen(Color.FromArgb(80, 255, 255, 255), 1f))
            using (Pen face = new Pen(Color.FromArgb(150, ClosingLinesEditor.LineGold), 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            {
                PointF bot = P(0, 0);
                // The pixel gap between floor lines is the drawn height divided by the number of
                // floors. Every fifth line is always drawn and labelled when five floors span more
                // than 12 pixels; the lines between are dropped below 3 pixels apart.
                float per = Math.Abs(P(around, hh).Y - bot.Y) / Math.Max(1, zs.Length);
                for (int i = 0; i < zs.Length; i++)
                {
                    bool every = i % 5 == 0;
                    if (!every && per < 3) continue;
                    PointF a = P(0, zs[i]), b = P(around, zs[i]);
                    g.DrawLine(every ? strong : grid, a, b);
                    if (every && (per * 5 > 12 || i == 0))
                        TextRenderer.DrawText(g, i == 0 ? Loc.T("Ground") : Loc.T("Floor") + " " + i, f, new Point((int)a.X - 62, (int)a.Y - 8), Theme.Muted);
                }
                // A dashed line at each corner, with a face letter centred over the stretch up to
                // the next corner. The letters stop at Z.
                for (int i = 0; i < xs.Length; i++)
                {
                    PointF a = P(xs[i], 0), b = P(xs[i], hh);
                    g.DrawLine(face, a, b);
                    double start = xs[i], end = i + 1 < xs.Length ? xs[i + 1] : around;
                    PointF mid = P((start + end) / 2, hh);
                    string s = Loc.T("Face") + " " + (char)('A' + Math.Min(25, i));
                    Size sz = TextRenderer.MeasureText(s, f);
                    TextRenderer.DrawText(g, s, f, new Point((int)(mid.X - sz.Width / 2), (int)b.Y - 20),
                        ClosingLinesEditor.LineGold);
                }
            }
        }

        /// <summary>Back to the first example, keeping the base point.</summary>
        protected override bool ApplyFactoryDefaults()
        {
            // "First" means the first in the dictionary's enumeration order. The example is copied
            // by round trip so the stored one is never changed, and the base point is kept.
            MassFormParameters ex = null;
            foreach (MassFormParameters e in MassFormModel.Examples.Values) { ex = e; break; }
            ex = SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(ex ?? new MassFormParameters())) ?? new MassFormParameters();
            ex.BaseX = basis.BaseX; ex.BaseY = basis.BaseY; ex.BaseZ = basis.BaseZ;
            // Loading is held through the reset, so the nested loads and the plan view switch-off
            // do not trigger handlers.
            bool was = Loading; Loading = true;
            try
            {
                selKind = 0; selCopy = 0; planDrag = false;
                if (chkPlan != null) chkPlan.Checked = false;
                LoadP(ex); FillCategories(); FillExamples(ex.Example);
            }
            finally { Loading = was; }
            // The view returns to azimuth 35 and elevation 28, and one Changed updates everything.
            orbit.Az = 35; orbit.El = 28; Changed(); return true;
        }

        /// <summary>
        /// The closing-line editor's extra state is saved with the dialog and restored by
        /// RestoreExtra.
        /// </summary>
        protected override string ExtraState() { return closing.State(); }

        protected override void RestoreExtra(string state) { closing.Restore(state); }

        /// <summary>
        /// Remembers each card's visibility, so the numbering in OnChanged knows what is on screen.
        /// </summary>
        void Show(Panel p, bool v) { if (p != null) { ShowCard(p, v); shown[p] = v; } }

        /// <summary>
        /// Runs the shared visibility rules, then the own-shape layout, the second-shape rows and
        /// the card numbering. During construction only the core part runs.
        /// </summary>
        protected override void OnChanged()
        {
            if (cAddFam == null || nSkX == null || titled.Count == 0) { OnChangedCore(); return; }  // reached while the controls are still being made
            OnChangedCore();
            bool cust = Kind == 3, org = Org;
            Show(sCustom, cust); Show(sAdd, true);
            if (cust)
            {
                // Own shape keeps just the height, twist and foot cards. Inside them, the height,
                // floor, ripple and output boxes are hidden, because the own-shape card sizes the
                // shape.
                foreach (Panel p in new[] { s0, sc, s1, sPC, sTw, sg, sSkin, sCW, sBlocks, sRB, sOrg, closing.Card }) Show(p, false);
                Show(s2, true); Show(sTwist, true); Show(sSkirt, true);
                foreach (Control x in new Control[] { nH, nFloor, nRipple, nLobes, nSpiral, chkGeneric, chkEditable, chkFloors, chkSmooth, chkWalls, cSkinMat }) Vis(x, false);
                Vis(cProfile, true); Vis(nTwist, true); Vis(nLeanX, true); Vis(nLeanY, true); Vis(nWave, true);
            }
            else
            {
            // The sweeping foot applies only to non-organic masses built from the plan shape.
            Show(sRB, true); Show(sSkirt, !org && SculptAt(cSculpt.SelectedIndex) == SculptKind.None);
            if (org) Show(s0, true);
            }
            // The facet count matters only for the zigzag twist curve (entry 4) with some twist.
            Vis(nFacets, cTwistCurve.SelectedIndex == 4 && nTwist.Value != 0);
            bool useAdd = cAddFam.SelectedIndex > 0;
            foreach (Control x in new Control[] { cAddCat, cAddEx, cAddPlace, nAddSize, nAddX, nAddY, nAddRot }) Vis(x, useAdd);
            // With "next to it" the X value is a gap rather than a position.
            Labels[nAddX].Text = Loc.T(cAddPlace.SelectedIndex == 1 ? "Gap along X (m, more or less)" : "Move it along X (m)");
            // Numbers the cards shown, in titled order. A card without an entry in shown counts as
            // visible. If the own-shape card is hidden, "Start from an example" becomes 2.
            int n = 0; foreach (KeyValuePair<Panel, string> p in titled) if ((!shown.TryGetValue(p.Key, out bool sv) || sv) && p.Key is CardPanel && ((CardPanel)p.Key).Head != null) ((CardPanel)p.Key).Head.Text = (++n).ToString() + " · " + Loc.T(p.Value);
        }
        /// <summary>
        /// The visibility rules shared by every kind. It also refreshes padP and the closing pad
        /// before anything reads them.
        /// </summary>
        void OnChangedCore()
        {
            // The editor is synced first, then padP is refreshed, so the pad's field callbacks see
            // the current settings.
            closing.Sync();
            padP = Read();
            closing.Pad.FieldChanged();
            // The closing-line card shows only for a panel skin on a non-organic mass.
            Show(closing.Card, !Org && Math.Max(0, cSkin.SelectedIndex) == (int)MassSkin.Panels);
            bool org = Org;
            foreach (Panel p in new[] { s0, sc, s1, s2, sPC, sTw, sg, sSkin, sCW, sTwist, sBlocks }) Show(p, !org);
            Show(sOrg, org);
            // Organic forms show only the option boxes the kind defines, the output boxes and the
            // frame controls, then stop. None of the tower rules below apply.
            if (org)
            {
                OrgSpec s = WorldMassModel.Spec(OrgAt(cOrg.SelectedIndex));
                NumericUpDown[] ns = new[] { nO1, nO2, nO3, nO4, nO5, nO6, nO7, nO8 };
                for (int i = 0; i < ns.Length; i++) Vis(ns[i], WorldMassModel.OptAt(s, i) != null);
                Vis(nOCount, s.Count != null);
                Vis(chkOBase, s.BaseLabel != null);
                Vis(chkOSkin, s.SkinLabel != null);
                Vis(nOSeed, s.UsesSeed);
                // The member size boxes need a kind with a facade structure that has members, the
                // box ticked, and a default member width over 0.01 m.
                Vis(nOMemW, s.SkinLabel != null && chkOSkin.Checked && s.MemberW > 0.01 && WorldMassModel.HasMembers(s.Kind));
                Vis(nOMemD, s.SkinLabel != null && chkOSkin.Checked && s.MemberW > 0.01 && WorldMassModel.HasMembers(s.Kind));
                Vis(chkGeneric, true); Vis(chkEditable, !chkGeneric.Checked); Vis(chkFloors, !chkGeneric.Checked);
                Vis(chkSmooth, true); Vis(chkWalls, true); FrameVis(true);
                Vis(cSkinMat, chkOSkin.Checked && s.SkinLabel != null && WorldMassModel.HasMembers(s.Kind));
                return;
            }
            Vis(chkSmooth, true); Vis(chkWalls, true);
            FrameVis(false);
            // After a user edit the example combo drops back to Custom when the controls no longer
            // match the chosen example. The comparison serializes both sets with the example name
            // and materials made equal. It is skipped while loading, while syncing, and while
            // focus is in the example or category combo.
            if (!Loading && !syncing && cEx.SelectedIndex > 0 && ActiveControl != cEx && ActiveControl != cCat)
            {
                MassFormParameters ex;
                if (MassFormModel.Examples.TryGetValue((string)cEx.SelectedItem, out ex))
                {
                    MassFormParameters a = Copy(ex, true), b = Read();
                    a.Example = b.Example = ""; a.MassMaterial = b.MassMaterial; a.SkinMaterial = b.SkinMaterial;
                    if (SettingsStore.Serialize(a) != SettingsStore.Serialize(b)) { syncing = true; cEx.SelectedIndex = 0; syncing = false; }
                }
            }
            MassBase bas = (MassBase)Math.Max(0, cBase.SelectedIndex);
            SculptKind sculpt = SculptAt(cSculpt.SelectedIndex);
            // Podium height shows for any podium, and size only past entry 1.
            Vis(nPodH, cPodium.SelectedIndex > 0);
            Vis(nPodS, cPodium.SelectedIndex > 1);
            Vis(nCrownH, cCrown.SelectedIndex > 0);
            Vis(cCrownSkin, cCrown.SelectedIndex > 0 && cCrown.SelectedIndex != (int)MassCrown.Spire);
            MassPodium pod = (MassPodium)Math.Max(0, cPodium.SelectedIndex);
            Vis(nPodTiers, pod != MassPodium.None && pod != MassPodium.Courtyard);
            Vis(nPodSet, pod != MassPodium.None && nPodTiers.Value > 1 && pod != MassPodium.Courtyard);
            Vis(nPodOX, pod != MassPodium.None);
            Vis(nPodOY, pod != MassPodium.None);
            Vis(nPodRot, pod != MassPodium.None && pod != MassPodium.SameShape);
            Vis(nPodRound, pod == MassPodium.Rectangle || pod == MassPodium.Triangle || pod == MassPodium.Trapezoid || pod == MassPodium.Hexagon || pod == MassPodium.Octagon || pod == MassPodium.LShape || pod == MassPodium.UShape || pod == MassPodium.TShape || pod == MassPodium.Cross || pod == MassPodium.Star);
            Vis(nCopyGap, nCopies.Value > 1);
            Vis(chkBridge, nCopies.Value > 1);
            Vis(nBridge, nCopies.Value > 1 && chkBridge.Checked);
            foreach (Control x in new Control[] { nMulSp, nTrSp, nMulW, nMulD, chkMulPod }) Vis(x, chkCW.Checked);
            bool sculptOn = sculpt != SculptKind.None;
            // labels is indexed 0 to 4, one per sculpt box. An empty label hides that box.
            string[] labels = SculptModel.Labels(sculpt);
            NumericUpDown[] shapeBoxes = { nSCount, nSFlow, nSThick, nSLift, nSBands };
            for (int i = 0; i < shapeBoxes.Length; i++)
            {
                bool show = sculptOn && labels[i].Length > 0;
                Vis(shapeBoxes[i], show);
                if (show) Labels[shapeBoxes[i]].Text = Loc.T(labels[i]);
            }
            Show(sTwist, !sculptOn || sculpt == SculptKind.FluidTower);  // only the fluid form uses twist and lean
            Show(sBlocks, !sculptOn);                                    // a made form is solid, not stacked blocks
            foreach (Control x in new Control[] { nLeanX, nLeanY, chkLeanCurved, nRipple, nLobes, nSpiral }) if (sculptOn) Vis(x, false);
            Vis(nD, bas != MassBase.Circle || sculptOn);
            Vis(nSides, bas == MassBase.Polygon || bas == MassBase.Star);
            Vis(nRound, bas == MassBase.RoundedRectangle || bas == MassBase.Squircle || bas == MassBase.Triangle);
            Vis(nStar, bas == MassBase.Star || bas == MassBase.YShape);
            Labels[nStar].Text = bas == MassBase.YShape ? "Wing width (%)" : "Star depth (%)";
            Vis(cTubes, bas == MassBase.BundledTubes);
            Vis(nWing, bas == MassBase.YShape || bas == MassBase.Trefoil || bas == MassBase.Triangle || bas == MassBase.Cross || bas == MassBase.Star || bas == MassBase.Polygon);
            Vis(nFlare, nBlocks.Value > 0);
            Vis(nSeed, bas == MassBase.Blob || Math.Max(0, cSkin.SelectedIndex) == (int)MassSkin.Mullions);
            MassProfile prof = (MassProfile)Math.Max(0, cProfile.SelectedIndex);
            Vis(nTop, prof != MassProfile.Straight && prof != MassProfile.Waves);
            Vis(nMid, prof == MassProfile.Bulge || prof == MassProfile.Hourglass || prof == MassProfile.Vase || prof == MassProfile.Bullet);
            Vis(nWaveN, nWave.Value > 0 || prof == MassProfile.Waves);
            Vis(cTwistCurve, nTwist.Value != 0);
            Vis(chkLeanCurved, nLeanX.Value != 0 || nLeanY.Value != 0);
            Vis(nLobes, nRipple.Value > 0);
            Vis(nSpiral, nRipple.Value > 0);
            Vis(nGap, nBlocks.Value > 0);
            Vis(nShift, nBlocks.Value > 1);
            Vis(nGardenFloors, nGardens.Value > 0);
            Vis(nNotch, bas == MassBase.Notched);
            MassSkin skin = (MassSkin)Math.Max(0, cSkin.SelectedIndex);
            // The crown skin choice maps to a skin: 0 none, 1 the same as the body, 2 and up give
            // skin cw − 1, capped at 5. Choice 3 gives skin value 2. A flat roof or a spire has no
            // crown skin.
            int cw = cCrown.SelectedIndex > 0 && cCrown.SelectedIndex != (int)MassCrown.Spire ? cCrownSkin.SelectedIndex : 0;
            MassSkin cskin = (MassSkin)(cw == 1 ? (int)skin : (cw >= 2 ? Math.Min(5, cw - 1) : 0));
            bool anyMullions = (int)skin != (int)MassSkin.None || cskin != MassSkin.None;
            bool patternUsed = skin == MassSkin.Mullions || cskin == MassSkin.Mullions;
            bool panelUsed = skin == MassSkin.Panels || cskin == MassSkin.Panels;
            // Members are used by any skin other than none and panels, on the body or the crown.
            bool membersUsed = (int)skin != (int)MassSkin.None && skin != MassSkin.Panels || (int)cskin != (int)MassSkin.None && cskin != MassSkin.Panels;
            Vis(cPattern, patternUsed); Vis(cPanel, panelUsed); Vis(cPanelCells, skin == MassSkin.Panels);
            Vis(nDiv, anyMullions); Vis(nBands, (int)skin != (int)MassSkin.None && skin != MassSkin.VerticalFins);
            Vis(nMemW, membersUsed); Vis(nMemD, anyMullions);
            Vis(nMinOpen, skin == MassSkin.Panels || cskin == MassSkin.Panels); Vis(nMaxOpen, skin == MassSkin.Panels || cskin == MassSkin.Panels);
            Vis(cSkinMat, anyMullions);
            Labels[nMemD].Text = skin == MassSkin.Panels ? "Panel thickness (m)" : (skin == MassSkin.VerticalFins || skin == MassSkin.FinsAndBands ? "Fin depth (m)" : "Member depth (m)");
            // `|` binds tighter than `&&`, so this reads (editable or sculpted) and not a Generic
            // Model.
            Vis(chkFloors, chkEditable.Checked | sculptOn && !chkGeneric.Checked);
            Vis(chkEditable, !sculptOn && !chkGeneric.Checked);
            if (sculptOn)
            {
                // A sculpted body hides the plan shape, profile, twist curve, lean, ripple and
                // panel controls. It keeps the seed, and the twist only for the fluid tower.
                foreach (Control x in new Control[] { cBase, nSides, nRound, nStar, cProfile, nTop, nMid, nWave, nWaveN, cTwistCurve, nLeanX, nLeanY, chkLeanCurved, nRipple, nLobes, nSpiral, cPanel, cPanelCells, nMinOpen, nMaxOpen }) Vis(x, false);
                Vis(nSeed, true); Vis(nTwist, sculpt == SculptKind.FluidTower);
                Labels[nD].Text = Loc.T("Depth (m)");
            }
        }

        /// <summary>
        /// Shows the building card controls for the frame options ticked. The storey height and
        /// floor parts appear only for organic forms. The engineering boxes follow the sizing and
        /// subsystem ticks.
        /// </summary>
        void FrameVis(bool org)
        {
            bool any = chkSlabs.Checked || chkLevels.Checked || chkCores.Checked || chkCols.Checked;
            Vis(chkSlabs, true); Vis(chkLevels, true);
            Vis(nOFloor, org && any); Vis(cParts, org && any); Vis(nSetback, any); Vis(nMinPlate, any);
            Vis(nCoreW, chkCores.Checked); Vis(nCoreD, chkCores.Checked); Vis(nReach, chkCores.Checked);
            Vis(chkCoreHoles, chkCores.Checked && chkSlabs.Checked); Vis(chkCoreRoof, chkCores.Checked); Vis(nCoreOver, chkCores.Checked);
            Vis(cGrid, chkCols.Checked); Vis(nGrid, chkCols.Checked); Vis(nGridAng, chkCols.Checked && cGrid.SelectedIndex != 2); Vis(nColEdge, chkCols.Checked); Vis(nColSize, chkCols.Checked);
            Vis(frameNote, any);
            if (chkEng != null)
            {
                bool eng = chkEng.Checked, sub = chkSub.Checked;
                // The wind inputs are needed by both structural sizing and the facade subsystem.
                Vis(cSys, eng); Vis(cBldUse, eng); Vis(cConc, eng); Vis(cCode, eng | sub); Vis(nWind, eng | sub);
                Vis(cTerrain, eng | sub); Vis(nBrSp, sub); Vis(nPanW, sub); Vis(nAnchN, sub);
                Vis(nAnchT, sub); Vis(nAnchV, sub); Vis(chkOpenSkin, sub);
                Vis(engNote, eng || sub);
                if (eng || sub)
                {
                    // Engineering works on storeys, so with no floors, levels, cores or columns
                    // ticked it only explains that.
                    if (!any) engNote.Text = Loc.T("Switch on floors (and cores and columns) in card 14: the engineering works on the storeys.");
                    else engNote.Text = EngSummary(Read());
                }
                else engNote.Text = "";
            }
        }

        /// <summary>
        /// One-line result of the structural sizing: the column size from the lowest to the highest
        /// storey, the core wall and the slab, in millimetres (0.8 m shows 800). A subsystem check
        /// line is added when it is on. Errors return their message.
        /// </summary>
        string EngSummary(MassFormParameters p)
        {
            try
            {
                BuildingFrame fr = FrameOf(p);
                // No frame yet, or no storeys, means the worker has not finished.
                if (fr == null || fr.Storeys.Count == 0) return Loc.T("Working out the storeys…");
                StructReport r = StructEngine.Of(p, fr);
                string s = r.System + " · columns " + Math.Round(r.Storeys[0].ColumnSize * 1000) + " → "
                    + Math.Round(r.Storeys[r.Storeys.Count - 1].ColumnSize * 1000) + " mm · core walls "
                    + Math.Round(r.CoreWall * 1000) + " mm · slab " + Math.Round(r.SlabThickness * 1000) + " mm";
                if (p.Subsystem)
                    s += "\n" + (r.FacadeOk ? "✓ Facade anchors OK at every height" : "⚠ Anchors over capacity near the top: see the report");
                return s;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Builds the full engineering report on the UI thread and opens it in the default browser
        /// through the shell. The file goes to the temp folder with a time-stamped name and is
        /// written as UTF-8 without a byte-order mark. Errors are shown in a message box.
        /// </summary>
        void ShowEngineeringReport()
        {
            try
            {
                MassFormParameters p = Read();
                // the report always wants the plates, the cores and the columns
                MassFormParameters q = new MassFormParameters();
                // Copies every public field of the current parameters into a new set. Arrays and
                // lists are shared with p, not cloned. The frame switches are then forced on, so
                // the report always has plates, cores and columns.
                foreach (System.Reflection.FieldInfo fi in typeof(MassFormParameters).GetFields()) fi.SetValue(q, fi.GetValue(p));
                q.Slabs = true; q.Cores = true; q.Columns = true;
                BuildingFrame fr = BuildingFrame.Of(q);
                StructReport rep = StructEngine.Of(q, fr);
                string name = "Pelvatra structure · " + (string.IsNullOrEmpty(p.Example) ? "custom mass" : p.Example.Replace(" · ", " - "));
                string path = Path.Combine(Path.GetTempPath(), "Pelvatra-structure-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html");
                File.WriteAllText(path, StructEngine.Html(q, rep, name), new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Pelvatra"); }
        }

        /// <summary>Floors, cores and columns worked out from the mass on a worker, with their summary under the building card.</summary>
        BuildingFrame FrameOf(MassFormParameters p)
        {
            // No frame option set: the note is cleared and no frame is computed.
            if (!BuildingFrame.Wanted(p)) { if (frameNote != null) frameNote.Text = ""; return null; }
            if (frameCache == null) frameCache = new LiveCache<BuildingFrame>(this, delegate { Redraw(); });
            MassFormParameters fp = p;
            bool stale;
            // Keyed on the serialized parameters like the mass geometry. A failure is logged and
            // gives an empty frame, so the preview goes on without one.
            BuildingFrame fr = frameCache.Get(SettingsStore.Serialize(p), delegate
            {
                try { return BuildingFrame.Of(fp); }
                catch (Exception e) { Log.Write("Mass frame preview: " + e.Message); return new BuildingFrame(); }
            }, 250, out stale);
            if (frameNote == null) return fr;
            // Null means the worker has not produced a first frame yet.
            if (fr == null) frameNote.Text = Loc.T("Working out the storeys...");
            else
            {
                List<string> lines = new List<string> { (stale ? Loc.T("Updating...") + "  " : "") + fr.Summary() };
                foreach (string n in fr.Notes) lines.Add("⚠ " + Loc.T(n));
                frameNote.Text = string.Join("\n", lines.ToArray());
                frameNote.ForeColor = fr.Notes.Count > 0 ? Color.FromArgb(214, 160, 70) : Muted;
            }
            // The note's height follows its wrapped text, plus 6 pixels.
            using (Graphics g = frameNote.CreateGraphics())
                frameNote.Height = (int)Math.Ceiling(g.MeasureString(frameNote.Text, frameNote.Font, frameNote.Width).Height) + 6;
            return fr;
        }

        /// <summary>The building frame on the mass: floor plates, cores and columns.</summary>
        void DrawFrame(Scene3D sc, BuildingFrame fr, MassFormParameters p)
        {
            // Plates are drawn as outlines, cores as prisms, and columns as beams or lines.
            if (fr == null) return;
            Color slab = Color.FromArgb(235, 238, 232, 220), core = Color.FromArgb(206, 128, 72), col = Color.FromArgb(178, 182, 186);
            // Plates show for floors or levels. Levels alone draw them fainter and thinner, with
            // the last flag set.
            if (p.Slabs || p.Levels)
                for (int i = 0; i < fr.Storeys.Count; i++)
                {
                    // Drawn 2 cm above the storey so the outline is not lost in the mass faces.
                    double z = fr.Storeys[i].Z + 0.02;
                    foreach (List<Pt2> ring in fr.Storeys[i].Plate)
                    {
                        List<P3> pts = new List<P3>(ring.Count);
                        foreach (Pt2 q in ring) pts.Add(new P3(q.X, q.Y, z));
                        sc.Polyline(pts, p.Slabs ? slab : Color.FromArgb(160, slab), p.Slabs ? 1.1f : 0.8f, true, !p.Slabs);
                    }
                }
            foreach (FrameCore cz in fr.Cores)
            {
                // A core rises to its own TopZ when that is above its base. Otherwise it reaches
                // the top of its last storey, capped at the frame top: a last storey at 36 m with
                // 4 m storeys ends at 40 m.
                double from = fr.Storeys[cz.From].Z, to = cz.TopZ > from ? cz.TopZ : Math.Min(fr.Top, fr.Storeys[cz.To].Z + fr.StoreyHeight);
                List<P3> lo = new List<P3>(), hi = new List<P3>();
                foreach (Pt2 q in cz.Outline) { lo.Add(new P3(q.X, q.Y, from)); hi.Add(new P3(q.X, q.Y, to)); }
                sc.Prism(lo, hi, core);
            }
            // Up to 1500 columns are drawn as beams at the column size (at least 0.2 m); more
            // become thin lines.
            bool pretty = fr.Columns.Count <= 1500;
            foreach (FrameColumn cz in fr.Columns)
            {
                double from = fr.Storeys[cz.Storey].Z, to = from + fr.StoreyHeight;
                P3 a = new P3(cz.X, cz.Y, from), b = new P3(cz.X, cz.Y, to);
                if (pretty) sc.Beam(a, b, Math.Max(0.2, p.ColumnSize), col); else sc.Line(a, b, col, 1.2f, false);
            }
        }
    }
}
