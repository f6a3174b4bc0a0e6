/*
 * A dialog for editing one dome's parameter set, with a live preview. The constructor builds the
 * grouped input controls, wires the collection and design pickers to the catalog, and loads the
 * starting parameters through LoadP. Read goes the other way: it builds a fresh DomeParameters
 * from the controls. OnChanged caches that result in padP for the closing-lines pad and shows or
 * hides controls that only apply to some choices. Draw previews the current Read result, as a
 * wireframe or, for sculpted shells, through DrawSculpted. OnAccept stores the final result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI {
  /// <summary>
  /// Result stays unset until the dialog is accepted; callers read it afterwards.
  /// </summary>
  public class DomeForm : DialogBase {
    public DomeParameters Result;
    protected override bool ZoomBar => true;
    /// <summary>
    /// The parameter set most recently passed to LoadP. Read copies GridU and GridV from it,
    /// because no control edits them, and falls back to its glass and inner materials when no glass
    /// material is chosen.
    /// </summary>
    DomeParameters kept = new DomeParameters();
    /// <summary>
    /// The starting parameters, or defaults when none were given. Read takes the base position from
    /// it, and the pad callbacks use it until padP is first filled.
    /// </summary>
    readonly DomeParameters basis;
    /// <summary>
    /// Read casts the selected position to DomeOpening, so this order must follow that enum's
    /// values. OnChanged tests positions 12 ("Cells (Voronoi)") and 17 ("Organic cells") directly.
    /// </summary>
    static readonly string[] OpenNames = new[] { "None (closed shell)", "Radial slits", "Spiral slits", "Rings", "Ring band (ribs only)", "Petals",
      "Crown flower", "Diamonds", "Circles", "Circles growing upwards", "Triangles", "Stars", "Cells (Voronoi)", "Branching (leaf veins)",
      "Checker", "Fish scales", "Skylights", "Organic cells (bone, rounded openings)" };
    /// <summary>
    /// The selected position is stored as the integer OpenDriver. OnChanged treats 0 as no grading,
    /// 3 as the attractor, 5 as random and 6 as waves.
    /// </summary>
    static readonly string[] OpenDrivers = new[] { "Same size everywhere", "Bigger towards the top", "Bigger towards the base",
      "Attractor point", "South side (sun)", "Random", "Waves" };
    ComboBox cColl, cPreset, cProfile, cPattern, cShell, cMull, cSec;
    NumericUpDown nR, nH, nShell, nDrum, nOcu, nBulge, nRibs, nRings, nTwist, nMW, nMD, nView, nSeed,
      nSides, nEll, nLobes, nLobeD, nSTwist, nLean, nPleats, nPleatD;
    CheckBox chkShell, chkRing;
    ComboBox cOpen, cDrv, cGlass, cCat;
    NumericUpDown nOpenN, nOpenRows, nOpenSize, nOpenFrom, nOpenTo, nTurns, nOMin, nOMax, nAttU, nAttT, nReach, nOFreq,
      nSkinGap, nArches, nArchH, nArchW;
    CheckBox chkOInv, chkGlaze, chkSkin;
    ClosingLinesEditor closing;
    /// <summary>
    /// The latest Read result from OnChanged, used by the closing pad callbacks. It is null before
    /// the first change, so every use falls back to basis.
    /// </summary>
    DomeParameters padP;
    /// <summary>
    /// Catalog entries of the chosen collection. Design entry i in cPreset maps to shown[i - 1],
    /// because entry 0 is "Custom".
    /// </summary>
    List<DomeCatalog.Entry> shown = new List<DomeCatalog.Entry>();
    /// <summary>
    /// Read casts the position to DomeProfile, and LoadP clamps the profile value to this list's
    /// length.
    /// </summary>
    static readonly string[] Profiles = { "Hemisphere", "Onion","Pointed Gothic","Elliptical","Parabolic","Bulb","Saucer (shallow)" ,
      "Catenary","Persian ogee","Stupa / bell","Conical","Mughal (bulbous)","Lotus (layered)","Stepped tiers","Concave (tent)",
      "Crowned (lantern)","Flared base","Lens (full shoulders)"};
    /// <summary>
    /// Read casts the position to DomePattern, so the order must follow that enum.
    /// </summary>
    static readonly string[] Patterns = { "Ribs and Rings", "Lamella (diagrid)", "Spiral", "Geodesic (triangulated)", "Ribs only", "Rings only", "None",
      "Diagrid","Triaxial (triangles)","Hexagonal (honeycomb)","Kagome (star of David)","Schwedler","Kiewitt","Phyllotaxis (sunflower)",
      "Voronoi (organic)","Islamic stars","Fish scales","Brick bond","Herringbone","Wave ribs","Radial star rings","Diamond net" };
    static readonly string[] Sections = { "Rectangular", "Round (tube)" };

    /// <summary>
    /// A null title becomes "New dome". The accept button reads "Update dome" only when the title
    /// is exactly "Edit dome".
    /// </summary>
    public DomeForm(DomeParameters init, List<MaterialInfo> mats, string title)
      : base(title ?? "New dome",
        "40 structural domes in 7 collections · parametric mullion grids on geometric shells · works with Wall / Curtain System by Face",
        title == "Edit dome" ? "Update dome" : "Create dome", mats) {
      basis = init ?? new DomeParameters();
      var ds = Section("Design");
      // "Custom" takes position 0, so the collection handler treats that position as "no
      // collection".
      var cols = new List<string> { "Custom" };
      cols.AddRange(DomeCatalog.Collections());
      cColl = Combo(ds, "Collection", cols.ToArray(), true);
      // The design list starts with only "Custom" and is filled when a collection is picked.
      cPreset = Combo(ds, "Design", new[] { "Custom" }, true);
      cPreset.MaxDropDownItems = 16;
      cProfile = Combo(ds, "Profile", Profiles, true);
      var gs = Section("Geometry");
      nR = Num(gs, "Radius (m)", 1, 200, 2, 0.5M);
      nH = Num(gs, "Height (m)", 0.5M, 300, 2, 0.5M);
      nShell = Num(gs, "Shell thickness (m)", 0.02M, 5, 2, 0.01M);
      nDrum = Num(gs, "Drum height (m)", 0, 100, 2, 0.5M);
      // Percent fields hold the value × 100: LoadP multiplies by 100 and Read divides by 100.
      nOcu = Num(gs, "Oculus (% of radius)", 0, 60);
      nBulge = Num(gs, "Bulge (%)", 0, 60);
      var gf = Section("Plan and form");
      nSides = Num(gf, "Plan sides (0 = round, ribs on the corners)", 0, 16);
      nEll = Num(gf, "Plan width / length (%)", 30, 100);
      nLobes = Num(gf, "Petals in plan", 0, 24);
      nLobeD = Num(gf, "Petal depth (%)", 0, 40);
      nPleats = Num(gf, "Folds (pleats)", 0, 64);
      nPleatD = Num(gf, "Fold depth (%)", 0, 30);
      nSTwist = Num(gf, "Shell twist (°)", -360, 360, 0, 5);
      nLean = Num(gf, "Crown shift (% of radius)", -60, 60);
      var gm = Section("Mullions");
      cPattern = Combo(gm, "Mullion pattern", Patterns, true);
      nRibs = Num(gm, "Ribs / divisions", 3, 200);
      nRings = Num(gm, "Rings", 1, 100);
      nTwist = Num(gm, "Twist (°)", -360, 360, 0, 5);
      nMW = Num(gm, "Mullion width (m)", 0.01M, 3, 2, 0.01M);
      nMD = Num(gm, "Mullion depth (m)", 0.01M, 3, 2, 0.01M);
      cSec = Combo(gm, "Mullion section", Sections, false);
      nSeed = Num(gm, "Variation (seed)", 0, 99999);
      chkRing = Check(gm, "Base ring");
      chkShell = Check(gm, "Show shell");
      var go = Section("Parametric pattern (openings in the shell)");
      cOpen = Combo(go, "Pattern", OpenNames, true);
      nOpenN = Num(go, "Openings around", 1, 120);
      nOpenRows = Num(go, "Rows", 1, 60);
      nOpenSize = Num(go, "Opening size (%)", 5, 98);
      nOpenFrom = Num(go, "From height (%)", 0, 99);
      // Read keeps OpenTo at least 1 % above OpenFrom. For example, From 60 and To 40 give OpenTo
      // = 0.61.
      nOpenTo = Num(go, "To height (%)", 1, 100);
      nTurns = Num(go, "Turn / skylight position", -2, 2, 2, 0.05M);
      cDrv = Combo(go, "Opening size driven by", OpenDrivers, true);
      nOMin = Num(go, "Size on low values (%)", 0, 150, 0, 5);
      nOMax = Num(go, "Size on high values (%)", 0, 150, 0, 5);
      // The angle is stored as a fraction of a turn: 270° becomes AttU = 0.75.
      nAttU = Num(go, "Attractor direction (° from east, 270 = south)", 0, 360, 0, 5);
      nAttT = Num(go, "Attractor height (%)", 0, 100);
      nReach = Num(go, "Attractor reach (%)", 5, 200, 0, 5);
      nOFreq = Num(go, "Waves around", 1, 24, 1, 0.5M);
      chkOInv = Check(go, "Invert (small where it was big)");
      chkGlaze = Check(go, "Glass in the openings");
      chkSkin = Check(go, "Second closed skin inside (double skin)");
      nSkinGap = Num(go, "Gap to the inner skin (m)", 0.1M, 5, 2, 0.05M);
      nArches = Num(go, "Arches at the base (legs)", 0, 24);
      nArchH = Num(go, "Arch height (%)", 2, 95);
      nArchW = Num(go, "Arch width (%)", 5, 95);
      Note(go, Loc.T("The openings are cut out of the shell (panels with their size driven by the pattern). The preview shows the real shell; Create builds exactly that."), 40);
      // The size callback reports the unrolled shell surface's extent around and up. The share
      // callback asks the shell for the open share at a pad point. Both use padP so the pad
      // follows unsaved edits.
      closing = ClosingCard("Lines close the openings along them", Loc.T("around ↔  ·  up ↕"),
        () => { DomeShell.CloseSurface(padP ?? basis, out var cl, out var cv); return new SizeF((float)cl, (float)cv); },
        (u, v) => DomeShell.OpenShare(padP ?? basis, u, v), false);
      closing.Pad.Backdrop = ShellBackdrop;
      // Snap stops every 1/24 of the way around (15°), 25 in all, so both ends of the wrap are
      // included.
      closing.Pad.SnapX = () => { DomeShell.CloseSurface(padP ?? basis, out var ccl, out var ccv); var ax = new double[25];
        for (int i = 0; i <= 24; i++) ax[i] = ccl * i / 24; return ax; };
      // Snap stops at the base, the top, both edges of the opening band clamped into 0..1, and the
      // five inner sixths. Values can repeat; for example, OpenFrom = 0 repeats the base.
      closing.Pad.SnapY = () => {
        var p = padP ?? basis; DomeShell.CloseSurface(p, out var ccl, out var ccv);
        var a = new List<double> { 0, ccv, ccv * Math.Max(0, Math.Min(1, p.OpenFrom)), ccv * Math.Max(0, Math.Min(1, p.OpenTo)) };
        for (int i = 1; i < 6; i++) a.Add(ccv * i / 6);
        return a.ToArray(); };
      var gmt = Section("Materials");
      cShell = MaterialCombo(gmt, "Shell material (type parameter)");
      cMull = MaterialCombo(gmt, "Mullion material (type parameter)");
      cGlass = MaterialCombo(gmt, "Glass / inner skin material");
      // Position 1 maps to AsMass = true in Read.
      cCat = Combo(gmt, "Make in Revit as", new[] { "Generic Model (default)", "Mass (massing, mass floors)" }, true);
      var gv = Section("View");
      nView = Num(gv, "Preview angle (°)", -180, 180, 0, 5);
      // Ignored while LoadP runs. A named collection lists its designs, selects the first one and
      // loads it. "Custom" empties shown and leaves the current values in place.
      cColl.SelectedIndexChanged += (a, b) => { if (Loading) return;
        string col = cColl.SelectedIndex > 0 ? (string)cColl.SelectedItem : null;
        shown = new List<DomeCatalog.Entry>(); foreach (var e in DomeCatalog.All) if (col != null && e.Collection == col) shown.Add(e);
        // Loading is saved and restored rather than cleared, so refilling cPreset cannot fire a
        // design load, even when this runs inside another load.
        bool lo = Loading; Loading = true; cPreset.Items.Clear(); cPreset.Items.Add("Custom");
        foreach (var e in shown) cPreset.Items.Add(e.Label);
        cPreset.SelectedIndex = shown.Count > 0 ? 1 : 0; Loading = lo; if (shown.Count > 0) LoadP(shown[0].P); };
      // "Custom" (position 0) loads nothing. The bound check keeps a stale position from indexing
      // past shown.
      cPreset.SelectedIndexChanged += (a, b) => { if (!Loading && cPreset.SelectedIndex > 0 && cPreset.SelectedIndex - 1 < shown.Count) LoadP(shown[cPreset.SelectedIndex - 1].P); };
      // Fills the controls, sets kept to basis and raises the first Changed.
      LoadP(basis);
    }

    /// <summary>
    /// Pushes a parameter set into every control, converting fractions to percent and turns to
    /// degrees.
    /// </summary>
    void LoadP(DomeParameters p) {
      // While Loading is set, the collection and design handlers do nothing. Changed is then
      // raised once at the end instead of once per control.
      bool lo = Loading; Loading = true;
      cProfile.SelectedIndex = Math.Min((int)p.Profile, cProfile.Items.Count - 1);
      cPattern.SelectedIndex = (int)p.Pattern;
      Set(nR, p.Radius); Set(nH, p.Height); Set(nShell, p.Shell); Set(nDrum, p.Drum);
      Set(nOcu, p.Oculus * 100); Set(nBulge, p.Bulge * 100); Set(nRibs, p.Ribs); Set(nRings, p.Rings);
      // The preview angle is reset to -45° on every load; it is not part of the parameters.
      Set(nTwist, p.Twist); Set(nMW, p.MullionWidth); Set(nMD, p.MullionDepth); Set(nView, -45);
      chkShell.Checked = p.ShowShell;
      cSec.SelectedIndex = (int)p.Section; Set(nSeed, p.Seed); chkRing.Checked = p.BaseRing;
      Set(nSides, p.Sides); Set(nEll, p.Ellipse * 100); Set(nLobes, p.Lobes); Set(nLobeD, p.LobeDepth * 100);
      Set(nPleats, p.Pleats); Set(nPleatD, p.PleatDepth * 100); Set(nSTwist, p.ShellTwist); Set(nLean, p.Lean * 100);
      SelectMaterial(cShell, p.ShellMaterial); SelectMaterial(cMull, p.MullionMaterial);
      // Out-of-range opening and driver values fall to the nearest end of their lists.
      cOpen.SelectedIndex = Math.Max(0, Math.Min(OpenNames.Length - 1, (int)p.Openings));
      Set(nOpenN, p.OpenCount); Set(nOpenRows, p.OpenRows); Set(nOpenSize, p.OpenSize * 100);
      Set(nOpenFrom, p.OpenFrom * 100); Set(nOpenTo, p.OpenTo * 100); Set(nTurns, p.OpenTurns);
      cDrv.SelectedIndex = Math.Max(0, Math.Min(OpenDrivers.Length - 1, p.OpenDriver));
      Set(nOMin, p.OpenMin * 100); Set(nOMax, p.OpenMax * 100);
      // ((x % 1 + 1) % 1) wraps any turn fraction into [0, 1). For example, -0.25 gives -0.25 + 1
      // = 0.75, which is 270°, and 1.25 gives 0.25, which is 90°.
      Set(nAttU, ((p.AttU % 1 + 1) % 1) * 360); Set(nAttT, p.AttT * 100); Set(nReach, p.AttReach * 100); Set(nOFreq, p.OpenFreq);
      chkOInv.Checked = p.OpenInvert; chkGlaze.Checked = p.Glaze; chkSkin.Checked = p.DoubleSkin; Set(nSkinGap, p.SkinGap);
      Set(nArches, p.Arches); Set(nArchH, p.ArchHeight * 100); Set(nArchW, p.ArchWidth * 100);
      SelectMaterial(cGlass, p.GlassMaterial);
      // Mass is selected unless AsMass is false.
      cCat.SelectedIndex = p.AsMass != false ? 1 : 0;
      closing.Load(p.CloseOn, p.CloseLines);
      // kept is set only after every control holds p's values.
      kept = p; Loading = lo; Changed();
    }

    /// <summary>
    /// Builds a new parameter set on each call, dividing percents by 100 and degrees by 360. Base
    /// position comes from basis and grid counts from kept. GlassMaterial and InnerMaterial both
    /// come from cGlass; when its position is 0, both keep kept's values. CloseOn and CloseLines
    /// are read from the closing editor, which OnChanged syncs first.
    /// </summary>
    DomeParameters Read() => new DomeParameters {
      Profile = (DomeProfile)Math.Max(0, cProfile.SelectedIndex),
      Pattern = (DomePattern)Math.Max(0, cPattern.SelectedIndex),
      Radius = (double)nR.Value, Height = (double)nH.Value, Shell = (double)nShell.Value, Drum = (double)nDrum.Value,
      Oculus = (double)nOcu.Value / 100, Bulge = (double)nBulge.Value / 100, Ribs = (int)nRibs.Value, Rings = (int)nRings.Value,
      Twist = (double)nTwist.Value, MullionWidth = (double)nMW.Value, MullionDepth = (double)nMD.Value, ShowShell = chkShell.Checked,
      ShellMaterial = MatName(cShell), MullionMaterial = MatName(cMull),
      BaseX = basis.BaseX, BaseY = basis.BaseY, BaseZ = basis.BaseZ,
      Section = (MullionShape)Math.Max(0, cSec.SelectedIndex), Seed = (int)nSeed.Value, BaseRing = chkRing.Checked,
      Sides = (int)nSides.Value, Ellipse = (double)nEll.Value / 100, Lobes = (int)nLobes.Value, LobeDepth = (double)nLobeD.Value / 100,
      Pleats = (int)nPleats.Value, PleatDepth = (double)nPleatD.Value / 100, ShellTwist = (double)nSTwist.Value,
      Lean = (double)nLean.Value / 100, GridU = kept.GridU, GridV = kept.GridV,
      Openings = (DomeOpening)Math.Max(0, cOpen.SelectedIndex), OpenCount = (int)nOpenN.Value, OpenRows = (int)nOpenRows.Value,
      OpenSize = (double)nOpenSize.Value / 100, OpenFrom = (double)nOpenFrom.Value / 100,
      OpenTo = Math.Max((double)nOpenFrom.Value / 100 + 0.01, (double)nOpenTo.Value / 100),
      OpenTurns = (double)nTurns.Value, OpenDriver = Math.Max(0, cDrv.SelectedIndex),
      OpenMin = (double)nOMin.Value / 100, OpenMax = (double)nOMax.Value / 100, AttU = (double)nAttU.Value / 360,
      AttT = (double)nAttT.Value / 100, AttReach = (double)nReach.Value / 100, OpenFreq = (double)nOFreq.Value, OpenInvert = chkOInv.Checked,
      Arches = (int)nArches.Value, ArchHeight = (double)nArchH.Value / 100, ArchWidth = (double)nArchW.Value / 100,
      Glaze = chkGlaze.Checked, GlassMaterial = cGlass.SelectedIndex > 0 ? MatName(cGlass) : kept.GlassMaterial, DoubleSkin = chkSkin.Checked,
      SkinGap = (double)nSkinGap.Value,
      InnerMaterial = cGlass.SelectedIndex > 0 ? MatName(cGlass) : kept.InnerMaterial,
      AsMass = cCat.SelectedIndex == 1, CloseOn = closing.On, CloseLines = closing.Lines };

    // The pad's backdrop: a grid around and up the shell, and the height band the openings occupy.
    void ShellBackdrop(Graphics g, Func<double, double, PointF> P) {
      // Uses the same surface extent as the pad's size callback, so the grid lines up with the
      // pad's coordinates.
      var p = padP ?? basis;
      DomeShell.CloseSurface(p, out double cu, out double cv);
      using (Font f = new Font("Segoe UI", 8f))
      using (Pen fine = new Pen(Color.FromArgb(46, 255, 255, 255), 1f)
               { })
      using (Pen band = new Pen(Color.FromArgb(150, ClosingLinesEditor.LineGold), 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) {
        // Twelve meridians at 30° steps. Only 0°–330° are labelled, because 360° falls on the 0°
        // line. Each label sits 18 px above the line's top end.
        for (int i = 0; i <= 12; i++) { var a = P(cu * i / 12, 0); var b = P(cu * i / 12, cv); g.DrawLine(fine, a, b);
          if (i < 12) { string lab = (i * 30) + "°"; var s = System.Windows.Forms.TextRenderer.MeasureText(lab, f);
            System.Windows.Forms.TextRenderer.DrawText(g, lab, f, new Point((int)(b.X - s.Width / 2), (int)b.Y - 18), Theme.Muted); } }
        // Horizontal lines at the five inner sixths, matching the SnapY stops.
        for (int j = 1; j < 6; j++) g.DrawLine(fine, P(0, cv * j / 6), P(cu, cv * j / 6));
        // Dashed lines at OpenFrom and OpenTo, clamped into the surface height.
        foreach (double bv in new[] { p.OpenFrom, p.OpenTo }) { double v = cv * Math.Max(0, Math.Min(1, bv)); g.DrawLine(band, P(0, v), P(cu, v)); }
        var pt = P(0, cv * Math.Max(0, Math.Min(1, p.OpenFrom)));
        // The caption sits 84 px left of the band's lower edge.
        System.Windows.Forms.TextRenderer.DrawText(g, Loc.T("pattern band"), f, new Point((int)pt.X - 84, (int)pt.Y - 16), ClosingLinesEditor.LineGold); } }

    // The closing lines, resolved to 3D just outside the shell.
    List<List<P3>> ShellLines(DomeParameters p) {
      // Converts each placed pad line into 3D surface points, one per pad point.
      var res = new List<List<P3>>(); DomeShell.CloseSurface(p, out double cu, out double cv);
      double topT = DomeModel.TopT(p);
      foreach (var ln in ClosingLinesEditor.Placed(p.CloseOn, p.CloseLines, cu, cv)) {
        var cur = new List<P3>(ln.Count);
        // Pad height maps linearly onto the shell parameter up to TopT, and pad X maps to an
        // angle; X = cu/4 gives π/2. Points are lifted off the surface by max(0.05, 0.6 × shell),
        // so a 0.2 m shell gives 0.12 m and a 0.05 m shell gives 0.05 m.
        foreach (var q in ln) { double t = topT * Math.Max(0, Math.Min(1, q.Y / cv));
          cur.Add(DomeModel.Surface(p, t, (2 * Math.PI) * q.X / cu, Math.Max(0.05, p.Shell * 0.6))); }
        res.Add(cur); }
      return res; }

    /// <summary>
    /// The closing editor's state is stored and restored through the dialog's extra-state hooks.
    /// </summary>
    protected override string ExtraState() => closing.State();
    protected override void RestoreExtra(string state) { closing.Restore(state); }
    protected override void OnChanged() {
      // The order matters. Sync comes before Read so the new closing lines are read in. padP is
      // refreshed before FieldChanged so the pad's callbacks see the new values.
      closing.Sync(); padP = Read(); closing.Pad.FieldChanged();
      var prof = (DomeProfile)Math.Max(0, cProfile.SelectedIndex);
      // A hemisphere does not use the height field.
      Vis(nH, prof != DomeProfile.Hemisphere);
      Vis(nBulge, prof == DomeProfile.Onion || prof == DomeProfile.Bulb || prof == DomeProfile.Mughal);
      var pat = (DomePattern)Math.Max(0, cPattern.SelectedIndex);
      bool any = pat != DomePattern.None;
      // With no mullion pattern, all the mullion sizing controls are hidden.
      foreach (var c in new Control[] { nRibs, nRings, nMW, nMD, cSec, chkRing }) Vis(c, any);
      Vis(nTwist, pat == DomePattern.Lamella || pat == DomePattern.Spiral || pat == DomePattern.Diagrid
        || pat == DomePattern.Diamond || pat == DomePattern.WaveRibs);
      // The seed applies to the Voronoi pattern, the two cell openings (12 and 17) and the Random
      // driver (5).
      Vis(nSeed, pat == DomePattern.Voronoi || cOpen.SelectedIndex == 12 || cOpen.SelectedIndex == 17 || cDrv.SelectedIndex == 5);
      Vis(nLobeD, nLobes.Value > 0); Vis(nPleatD, nPleats.Value > 0);
      var op = (DomeOpening)Math.Max(0, cOpen.SelectedIndex);
      bool oON = op != DomeOpening.None;
      // Graded opening sizes apply only when openings exist, the type is not Skylight and the
      // driver is not "Same size everywhere".
      bool aGON = oON && op != DomeOpening.Skylight && cDrv.SelectedIndex > 0;
      foreach (var c in new Control[] { nOpenN, nOpenSize, nOpenFrom, nOpenTo, cDrv, chkGlaze }) Vis(c, oON);
      // Rows are hidden for the listed opening types; nTurns is shown only for spiral slits and
      // skylights.
      Vis(nOpenRows, oON && op != DomeOpening.RadialSlits && op != DomeOpening.SpiralSlits && op != DomeOpening.Petals
        && op != DomeOpening.CrownFlower && op != DomeOpening.RingBand && op != DomeOpening.Skylight);
      Vis(nTurns, op == DomeOpening.SpiralSlits || op == DomeOpening.Skylight);
      foreach (var c in new Control[] { nOMin, nOMax, chkOInv }) Vis(c, aGON);
      foreach (var c in new Control[] { nAttU, nAttT, nReach }) Vis(c, aGON && cDrv.SelectedIndex == 3);
      Vis(nOFreq, aGON && cDrv.SelectedIndex == 6);
      Vis(nSkinGap, chkSkin.Checked);
      Vis(nArchH, nArches.Value > 0); Vis(nArchW, nArches.Value > 0);
      Vis(cGlass, chkGlaze.Checked || chkSkin.Checked);
      // Hands the preview angle to the dialog base, which DrawSculpted reads.
      ViewAngle = (float)nView.Value;
    }

    /// <summary>
    /// Result holds a fresh Read, independent of padP.
    /// </summary>
    protected override void OnAccept() => Result = Read();

    /// <summary>
    /// Created on the first Draw, because it needs the form and its Redraw callback.
    /// </summary>
    LiveCache<List<Seg3>> segCache;
    protected override void Draw(Graphics g, int w, int h) {
      var p = Read();
      if (segCache == null) segCache = new LiveCache<List<Seg3>>(this, Redraw);
      // The cache is keyed by the serialized parameters, so any change triggers a rebuild of the
      // mullions. While busy, the cache may return null, which becomes an empty list. The message
      // returned through why is not used.
      var segs = segCache.Get(SettingsStore.Serialize(p), () => {
        string why = null; return MassService.DomeMullions(p, ref why); }, 120, out bool busy) ?? new List<Seg3>();
      if (busy) Info.Text = Loc.T("Updating the preview...");
      // A shown sculpted shell takes the shaded path, which ends the draw.
      if (p.ShowShell && DomeShell.IsSculpted(p)) { DrawSculpted(g, w, h, p, segs); return; }
      // The outline and rings are traced from the surface model, so the mullion grid and the shell move together.
      var shellLines = new List<List<P3>>();
      double topT = DomeModel.TopT(p);
      // Seven rings at t = 0, 1/6 … 1 of TopT, 48 points each.
      if (p.ShowShell) for (int line = 0; line <= 6; line++) {
          double t = topT * line / 6; var pts = new List<P3>();
          for (int i = 0; i < 48; i++) pts.Add(DomeModel.Surface(p, t, 2 * Math.PI * i / 48, 0));
          shellLines.Add(pts); }
      // Adds a 48-point circle of the dome's radius at ground level.
      if (p.Drum > 0.01) { var dr = new List<P3>();
        for (int i = 0; i < 48; i++) { double a = 2 * Math.PI * i / 48;
          dr.Add(new P3(p.Radius * Math.Cos(a), p.Radius * Math.Sin(a), 0)); } shellLines.Add(dr); }
      List<List<P3>> cLines = null;
      // A failure here is logged, and the preview is drawn without closing lines.
      try { cLines = ShellLines(p); } catch (Exception e) { Log.Write("dome lines: " + e.Message); }
      DrawWire(g, w, h, segs, shellLines, MatColor(cMull, Gold), MatColor(cShell, Color.FromArgb(150, 190, 200)), cLines);
      // Counts above 1500 segments add a warning about build time.
      Info.Text = (busy ? Loc.T("Updating the preview...") + "   ·   " : "") + segs.Count + " mullion members" + (segs.Count > 1500 ? "   ·   large count, building may take a minute" : "");
    }

    /// <summary>
    /// The panel grid is reduced for preview: while pu × pv exceeds 2600, pu and then pv shrink to
    /// 3/4 of their size, down to no fewer than 24 and 12. For example, 96 × 48 = 4608 becomes 72 ×
    /// 48, then 54 × 48 = 2592, where it stops.
    /// </summary>
    void DrawSculpted(Graphics g, int w, int h, DomeParameters p, List<Seg3> segs) {
      // The sculpted shell, shaded with its back faces darkened, with its openings, mullions and closing lines.
      DomeShell.Grid(p, out int bu, out int bv); int pu = bu, pv = bv;
      while (pu * pv > 2600 && pu > 24) pu = Math.Max(24, pu * 3 / 4);
      while (pu * pv > 2600 && pv > 12) pv = Math.Max(12, pv * 3 / 4);
      // An explicit GridU or GridV keeps that direction at full resolution.
      if (p.GridU > 0) pu = bu;
      if (p.GridV > 0) pv = bv;
      double top = DomeModel.TopT(p);
      var m = DomeShell.Mask(p, pu, pv);
      List<DomeShell.LatticeCell> cells = null;
      // Lattice patterns clear their band rows v0..v1 from the mask; lattice cells over the
      // fractions v0/pv to v1/pv are drawn there instead.
      if (DomeShell.IsLattice(p.Openings)) { DomeShell.Band(p, pv, out int v0, out int v1);
        for (int i = 0; i < pu; i++) for (int j = v0; j < v1; j++) m[i, j] = false;
        cells = DomeShell.Lattice(p, (double)v0 / pv, (double)v1 / pv); }
      var f = DomeShell.Final(m, pu, pv, top >= 0.999, cells == null, out int hardMesh);
      DomeShell.Smooth(f, pu, pv, out var mm, out var nn);
      // A view-angle rotation about the vertical axis. Screen Y lifts points by 0.35 × depth for
      // an oblique look; positive depth is the far half.
      double a = ViewAngle * Math.PI / 180;
      double ca = Math.Cos(a), sa = Math.Sin(a);
      Func<P3, PointF> raw = q => new PointF((float)(q.X * ca - q.Y * sa), (float)(-(q.Z + (q.X * sa + q.Y * ca) * 0.35)));
      Func<P3, double> depth = q => q.X * sa + q.Y * ca;
      var P = new P3[pu + 1, pv + 1];
      // The extra column pu reuses column 0's data shifted by one full turn, which closes the
      // seam.
      for (int i = 0; i <= pu; i++) for (int j = 0; j <= pv; j++)
        P[i, j] = DomeModel.Base(p, top * nn[i % pu, j] / pv, 2 * Math.PI * (mm[i % pu, j] + (i == pu ? pu : 0)) / pu);
      float mnX = float.MaxValue, mxX = float.MinValue, mnY = float.MaxValue, mxY = float.MinValue;
      // Bounding box of the projected grid, used to fit the view.
      foreach (var pt in P) { var pr = raw(pt); mnX = Math.Min(mnX, pr.X); mxX = Math.Max(mxX, pr.X); mnY = Math.Min(mnY, pr.Y); mxY = Math.Max(mxY, pr.Y); }
      // With a drum, the box reaches down to ground level at the origin.
      if (p.Drum > 0.01) { var pr = raw(new P3(0, 0, 0)); mxY = Math.Max(mxY, pr.Y); }
      // Fits the box with a 40 px margin. The 0.001 floor avoids dividing by zero on a flat
      // extent.
      float pad = 40; float scale = Math.Min((w - 2 * pad) / Math.Max(.001f, mxX - mnX), (h - 2 * pad) / Math.Max(.001f, mxY - mnY));
      float ox = (w - (mxX - mnX) * scale) / 2 - mnX * scale, oy = (h - (mxY - mnY) * scale) / 2 - mnY * scale;
      // Scale and offsets are passed by ref, so the shared preview view can change them before
      // they are used.
      PreviewView.Apply(w, h, ref scale, ref ox, ref oy);
      Func<P3, PointF> P2 = q => { var r = raw(q); return new PointF(r.X * scale + ox, r.Y * scale + oy); };
      Color shellCol = MatColor(cShell, Color.FromArgb(232, 226, 214));
      var face = new List<KeyValuePair<double, KeyValuePair<PointF[], Color>>>();
      Color glassCol = Color.FromArgb(120, 150, 185, 205);
      // Fixed light direction, normalised.
      var L = (new P3(-0.4, -0.6, 0.7)).Unit;
      // The surface normal is the cross of the two diagonals.
      for (int ii = 0; ii < pu; ii++) for (int j = 0; j < pv; j++) {
          bool panel = f[ii, j];
          // Open cells are drawn only when glazed, in glass colour.
          if (!panel && !p.Glaze) continue;
          P3 p1 = P[ii, j], p2 = P[ii + 1, j], p3 = P[ii + 1, j + 1], p4 = P[ii, j + 1];
          var e1 = p3 - p1; var e2 = p4 - p2; var n3 = new P3(e1.Y * e2.Z - e1.Z * e2.Y, e1.Z * e2.X - e1.X * e2.Z, e1.X * e2.Y - e1.Y * e2.X); var nr = n3.Unit;
          // The absolute dot product lights either side alike. Shade runs from 0.55 to 1.0, and
          // back faces are multiplied by 0.62; for example, br = 0.5 gives 0.775, or 0.48 on the
          // back.
          var cn = (p1 + p2 + p3 + p4) * .25; double br = Math.Max(0, Math.Abs(nr.X * L.X + nr.Y * L.Y + nr.Z * L.Z));
          // A face is a back face when its centre lies in the far half and its normal points away
          // from the viewer.
          bool back = depth(cn) > 0 && nr.X * sa + nr.Y * ca > 0; double bs = 0.55 + 0.45 * br; if (back) bs *= 0.62;
          Color col = panel ? Color.FromArgb((int)Math.Min(255, shellCol.R * bs), (int)Math.Min(255, shellCol.G * bs), (int)Math.Min(255, shellCol.B * bs)) : glassCol;
          face.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(depth(cn), new KeyValuePair<PointF[], Color>(new[] { P2(p1), P2(p2), P2(p3), P2(p4) }, col)));
        }
      if (cells != null) foreach (var c in cells) {
          int cn = c.Ring.Count;
          // q holds (turn fraction, height fraction). Height is clamped into 0..1 and scaled to
          // TopT.
          Func<double[], P3> surf = q => DomeModel.Base(p, top * Math.Max(0, Math.Min(1, q[1])), 2 * Math.PI * q[0]);
          // Fallback normal for quads whose diagonals have (near-)zero cross product.
          var cnormal = DomeModel.Normal(p, top * c.Centre[1], 2 * Math.PI * c.Centre[0]);
          // Each cell is shaded in three bands from its ring in to its opening, or to its centre.
          for (int j = 0; j < 3; j++) { double r0 = j / 3.0, r1 = (j + 1) / 3.0;
            // k2 wraps to 0, closing the ring.
            for (int k = 0; k < cn; k++) { int k2 = (k + 1) % cn;
              Func<double[], double[], double, double[]> lerp = (u, vv, t) => new double[] { u[0] + (vv[0] - u[0]) * t, u[1] + (vv[1] - u[1]) * t };
              var q1 = surf(lerp(c.Ring[k], c.Hole != null ? c.Hole[k] : c.Centre, r0));
              var q2 = surf(lerp(c.Ring[k2], c.Hole != null ? c.Hole[k2] : c.Centre, r0));
              var q3 = surf(lerp(c.Ring[k2], c.Hole != null ? c.Hole[k2] : c.Centre, r1));
              var q4 = surf(lerp(c.Ring[k], c.Hole != null ? c.Hole[k] : c.Centre, r1));
              var u1 = q3 - q1; var u2 = q4 - q2; var n4 = new P3(u1.Y * u2.Z - u1.Z * u2.Y, u1.Z * u2.X - u1.X * u2.Z, u1.X * u2.Y - u1.Y * u2.X);
              // Shading and back-face darkening match the grid faces above.
              var nn2 = n4.Len < 1e-12 ? cnormal : n4.Unit; double facing = Math.Max(0, Math.Abs(nn2.X * L.X + nn2.Y * L.Y + nn2.Z * L.Z));
              var cc2 = (q1 + q2 + q3 + q4) * .25;
              double ss = 0.55 + 0.45 * facing; bool hidden = depth(cc2) > 0 && nn2.X * sa + nn2.Y * ca > 0; if (hidden) ss *= 0.62;
              Color fc = Color.FromArgb((int)Math.Min(255, shellCol.R * ss), (int)Math.Min(255, shellCol.G * ss), (int)Math.Min(255, shellCol.B * ss));
              face.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(depth(cc2), new KeyValuePair<PointF[], Color>(new[] { P2(q1), P2(q2), P2(q3), P2(q4) }, fc))); } }
          // A glazed opening gets a glass face over its hole.
          if (c.Hole != null && p.Glaze) { var ll = new PointF[cn]; var sum = new P3(0, 0, 0);
            for (int k = 0; k < cn; k++) { var q = surf(c.Hole[k]); ll[k] = P2(q); sum += q; }
            face.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(depth(sum * (1.0 / cn)) + 0.01, new KeyValuePair<PointF[], Color>(ll, glassCol))); } }
      // Painter's order: far faces first.
      face.Sort((x, y) => y.Key.CompareTo(x.Key));
      // Contact shadow under the footprint, drawn first so the shell sits on it.
      using (SolidBrush sh = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
        g.FillEllipse(sh, w / 2f - (mxX - mnX) * scale * .45f, oy + mxY * scale - 6, (mxX - mnX) * scale * .9f, 16);
      // Antialiasing is switched on only after the shadow.
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      // Each face is outlined in its own colour so neighbouring polygons meet without visible
      // seams.
      foreach (var item in face) { using (var br = new SolidBrush(item.Value.Value)) { g.FillPolygon(br, item.Value.Key); using (Pen pe = new Pen(item.Value.Value, 1f)) g.DrawPolygon(pe, item.Value.Key); } }
      // Mullions are drawn over all faces, without depth sorting.
      if (segs.Count > 0) using (Pen mp = new Pen(MatColor(cMull, Gold), 1.1f)) foreach (var s in segs) g.DrawLine(mp, P2(s.A), P2(s.B));
      // The closing lines, with the part behind the shell left out.
      try { using (Pen wd = new Pen(Color.FromArgb(150, 0, 0, 0), 4.2f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
        using (Pen gl = new Pen(ClosingLinesEditor.LineGold, 2.4f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round }) {
          // Segments whose midpoint lies in the far half are skipped. Each remaining segment is
          // drawn dark and wide, then gold on top, which gives it an outline.
          foreach (var r in ShellLines(p)) for (int k = 1; k < r.Count; k++) { var mid = (r[k - 1] + r[k]) * .5;
            if (depth(mid) > 0 && mid.X * sa + mid.Y * ca > 0) continue;  // hidden behind the nearer half
            g.DrawLine(wd, P2(r[k - 1]), P2(r[k])); g.DrawLine(gl, P2(r[k - 1]), P2(r[k])); } } }
      catch (Exception e) { Log.Write("dome lines: " + e.Message); }
      // Counts open cells in the final grid, over the reduced grid.
      int gaps = 0; foreach (bool v in f) if (!v) gaps++;
      // For lattices, the open share is the summed OpenArea over the summed Area. Otherwise it is
      // open cells over all cells; for example, 300 of 2400 gives 13 %. The panel counts shown are
      // the unreduced bu × bv.
      if (cells != null) { int holes = 0; foreach (var c in cells) if (c.Hole != null) holes++;
        Info.Text = cells.Count + " panels  ·  " + holes + " openings  ·  " + Math.Round(100.0 * cells.Sum(c => c.OpenArea) / Math.Max(1e-9, cells.Sum(c => c.Area))) + " % of the pattern band open" + (segs.Count > 0 ? "   ·   " + segs.Count + " mullions" : ""); }
      else
        Info.Text = (gaps > 0 ? Math.Round(100.0 * gaps / f.Length) + " % open   ·   " : "closed shell   ·   ") + bu + " × " + bv + " panels" + (segs.Count > 0 ? "   ·   " + segs.Count + " mullions" : "");
    }
  }
}
