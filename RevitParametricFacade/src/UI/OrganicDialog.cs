/*
 * Runs a canopy settings dialog whose controls fill an OrganicParameters and redraw a pseudo-3D
 * preview on each change. LoadP pushes parameters into the controls with the Loading flag raised,
 * then calls Changed once. Read rebuilds a parameters object from the controls, and both OnChanged
 * and OnAccept use it. Draw builds the model through a LiveCache keyed by the serialized
 * parameters and keeps the last drawn result in lastR. Roof turns that result into a cached
 * top-view height grid, which the closing-lines pad shows as its backdrop and RoofLines uses to
 * lift the drawn lines onto the roof.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Canopy generator — every parameter live-previews on a pseudo-3D render.
    /// Options that don't apply to the chosen type hide themselves, and the info line shows how
    /// heavy the build will be.</summary>
    public class OrganicDialog : DialogBase
    {
        /// <summary>
        /// Filled only by OnAccept, from the controls as they stand when the dialog is accepted.
        /// </summary>
        public OrganicParameters Result;
        /// <summary>
        /// The parameters the dialog opened with, or defaults when none were passed; Read copies
        /// its base position from here.
        /// </summary>
        private readonly OrganicParameters basis;

        private ComboBox cPreset;
        private ComboBox cKind, cOutline, cMain, cSecond, cStruct,
            cForm, cSupport, cCover;
        // ─ Perforated shell ─
        private Panel sPerf;
        private ComboBox cPTile, cPHole, cPDriver;
        private NumericUpDown nPCell, nPMin, nPMax, nPRim, nPRot, nPFreq,
            nPAttX, nPAttY, nPAttR;
        private CheckBox chkPInv;
        private NumericUpDown nW, nD, nH, nSize, nSeed, nCols, nBranches, nColR,
            nBranchH, nSpread, nFunnel, nWaves, nCell, nGrad, nOpen, nRound,
            nThick, nSpacing, nOpenPct, nLouver, nView, nElev;
        private CheckBox chkTwigs, chkGlass;
        /// <summary>
        /// Path of the picture chosen for the perforation pattern; an empty string means no
        /// picture, never null.
        /// </summary>
        private string pImg = "";
        private Panel sCells;  // the Voronoi-cell card
        private LiveCache<OrganicResult> live;
        private ClosingLinesEditor closing;
        /// <summary>
        /// Parameters read at the last change; the closing pad's size callback and backdrop use it,
        /// falling back to basis before the first change.
        /// </summary>
        private OrganicParameters padP;
        /// <summary>
        /// roofOf, roofZ, roofW and roofD cache the last height grid, along with the result object
        /// and the size it was built for.
        /// </summary>
        private OrganicResult roofOf;
        private double[,] roofZ;
        private double roofW, roofD;
        /// <summary>
        /// Grid resolution of the roof height field in both directions, so a 20 m wide canopy gets
        /// cells of about 0.28 m.
        /// </summary>
        private const int RoofN = 72;
        /// <summary>
        /// Result of the last preview draw that had something to show; the backdrop samples the
        /// roof from it.
        /// </summary>
        private OrganicResult lastR;

        protected override bool ZoomBar { get { return true; } }

        /// <summary>
        /// Kinds offered in the type combo, in combo order; a combo index is turned back into a
        /// kind through this array, not by casting.
        /// </summary>
        private static readonly OrganicKind[] Shown =
        {
            OrganicKind.TreeCanopy, OrganicKind.FunnelUmbrellas, OrganicKind.WaveCanopy,
            OrganicKind.CellularShell, OrganicKind.TensileSails, OrganicKind.RibVault,
            OrganicKind.FoldedPlate, OrganicKind.CantileverWing, OrganicKind.EtfeCushions,
            OrganicKind.HaloRing, OrganicKind.Architectural
        };
        /// <summary>
        /// Looks up each offered kind's display name by its enum value, so the combo text stays in
        /// the same order as Shown.
        /// </summary>
        private static string[] ShownNames()
        {
            var n = new string[Shown.Length];
            for (int i = 0; i < n.Length; i++) n[i] = OrganicModel.KindNames[(int)Shown[i]];
            return n;
        }

        /// <summary>
        /// A null title falls back to the default caption, and the accept button reads "Update
        /// canopy" only when the title is exactly "Edit canopy".
        /// </summary>
        public OrganicDialog(OrganicParameters init, List<MaterialInfo> mats, string title)
            : base(title ?? "Canopies", "Organic canopies + an architectural canopy builder · 100+ forms, structures and coverings",
                (title == "Edit canopy") ? "Update canopy" : "Create canopy", mats)
        {
            basis = init ?? new OrganicParameters();

            // "Custom" sits at index 0 so the preset handler can treat index 0 as no preset; the
            // real presets follow in dictionary key order.
            var presetNames = new List<string> { "Custom" };
            presetNames.AddRange(new List<string>(OrganicModel.Presets.Keys));

                        var cs = Section("1 · Start");
            cPreset = Combo(cs, "Preset", presetNames.ToArray(), true);
            cKind = Combo(cs, "Canopy type", ShownNames(), true);
            cOutline = Combo(cs, "Plan outline", OrganicModel.OutlineNames, true);
            cForm = Combo(cs, "Roof form", OrganicModel.FormNames, true);
            cSupport = Combo(cs, "Structure", OrganicModel.SupportNames, true);
            cCover = Combo(cs, "Covering", OrganicModel.CoverNames, true);

                        var sz = Section("2 · Size");
            nW = Num(sz, "Width (m)", 2, 1000, 1, 1);
            nD = Num(sz, "Depth (m)", 0.3M, 1000, 1, 1);
            nH = Num(sz, "Height (m)", 0, 100, 1, 0.5M);
            nSize = Num(sz, "Module size (m)", 0.5M, 100, 1, 0.5M);

                        var shp = Section("3 · Shape & structure");
            nCols = Num(shp, "Columns", 0, 80, 0, 1);
            nBranches = Num(shp, "Branches per tree", 0, 24, 0, 1);
            chkTwigs = Check(shp, "Split branches into twigs");
            nColR = Num(shp, "Column radius (m)", 0.03M, 5, 2, 0.02M);
            nBranchH = Num(shp, "Branching height (%)", 10, 95, 0, 5);
            nSpread = Num(shp, "Branch spread (m)", 0.5M, 50, 1, 0.5M);
            nFunnel = Num(shp, "Funnel depth (m)", 0, 50, 2, 0.1M);
            nWaves = Num(shp, "Waves (m)", 0, 20, 2, 0.1M);
            nThick = Num(shp, "Thickness (m)", 0.02M, 3, 2, 0.02M);
            nSpacing = Num(shp, "Slat / rib spacing (m)", 0.3M, 10, 2, 0.1M);
            chkGlass = Check(shp, "Glass in the openings");
            nOpenPct = Num(shp, "Retracted / open (%)", 0, 90, 0, 5);
            nLouver = Num(shp, "Louver / slat angle (°)", -90, 90, 0, 5);
            nSeed = Num(shp, "Variation (seed)", 0, 99999, 0, 1);

                        sPerf = Section("4 · Perforated shell (openings)");
            cPTile = Combo(sPerf, "Tiles", OrganicModel.PerfTileNames, true);
            cPHole = Combo(sPerf, "Opening in each tile", OrganicModel.PerfHoleNames, true);
            cPDriver = Combo(sPerf, "The openings follow", OrganicModel.PerfDriverNames, true);
            nPCell = Num(sPerf, "Tile size (m)", 0.25M, 20, 2, 0.05M);
            nPMin = Num(sPerf, "Smallest opening (%)", 0, 95, 0, 5);
            nPMax = Num(sPerf, "Largest opening (%)", 0, 95, 0, 5);
            nPRim = Num(sPerf, "Rim kept round each opening (m)", 0.01M, 2, 2, 0.01M);
            nPRot = Num(sPerf, "Turn the openings (°)", -180, 180, 0, 5);
            nPFreq = Num(sPerf, "Waves / noise scale (×)", 0.2M, 10, 1, 0.1M);
            nPAttX = Num(sPerf, "Point across (%)", 0, 100, 0, 1);
            nPAttY = Num(sPerf, "Point front to back (%)", 0, 100, 0, 1);
            nPAttR = Num(sPerf, "Reach (%)", 5, 200, 0, 5);
            chkPInv = Check(sPerf, "Invert (close towards the point)");
            // Choosing a picture also switches the driver combo to a fixed entry and forces a
            // refresh; removing it clears the path only and leaves the driver as it is.
            Buttons(sPerf, "Load a picture...", () =>
            {
                string p = AskPicture("Choose the picture", 200);
                if (p != null) { pImg = p; cPDriver.SelectedIndex = 4; Changed(); }
            }, "Remove it", () => { pImg = ""; Changed(); });

            sCells = Section("5 · Openings (Voronoi cells)");
            nCell = Num(sCells, "Cell size (m)", 0.3M, 20, 2, 0.1M);
            nGrad = Num(sCells, "Smaller cells near columns (%)", 0, 80, 0, 5);
            nOpen = Num(sCells, "Opening size (%)", 0, 95, 0, 1);
            nRound = Num(sCells, "Roundness (%)", 0, 100, 0, 5);
            // The size callback sets the pad to the current width and depth, at least 0.5 m on
            // each side, so the pad never gets a zero or negative extent.
            closing = ClosingCard("Lines close the openings along them",
                Loc.T("across ↔  ·  front to back ↕ (seen from above)"),
                () => { var p = padP ?? basis;
                        return new SizeF((float)Math.Max(0.5, p.Width), (float)Math.Max(0.5, p.Depth)); },
                null, true);
            // Draws the canopy's top view behind the closing lines, so the lines can be placed
            // against the roof shape.
            closing.Pad.Backdrop = RoofBackdrop;
            var md = Section("6 · Materials");
            cMain = MaterialCombo(md, "Canopy material");
            cSecond = MaterialCombo(md, "Glass / cushion material");
            cStruct = MaterialCombo(md, "Structure material (columns, cables, frames)");

            var vw = Section("7 · View");
            nView = Num(vw, "Preview angle (°)", -180, 180, 0, 5);
            nElev = Num(vw, "Preview elevation (°)", 5, 80, 0, 5);

            // Ignored while controls are being loaded and for the "Custom" entry; any other entry
            // loads that preset's parameters into every control.
            cPreset.SelectedIndexChanged += delegate
            {
                if (Loading || cPreset.SelectedIndex <= 0) return;
                LoadP(OrganicModel.Presets[(string)cPreset.SelectedItem]);
            };
            LoadP(basis);
        }

        /// <summary>
        /// Writes every parameter into its control. The Loading flag holds back change handling
        /// until the end, and then a single Changed call refreshes the view.
        /// </summary>
        private void LoadP(OrganicParameters p)
        {
            // The earlier Loading value is restored at the end rather than cleared, so a load
            // started inside another load leaves the outer one still suppressed.
            bool wasLoading = Loading; Loading = true;
            // A kind missing from Shown gives IndexOf −1, which is clamped to 0, so such
            // parameters open as the first listed type, TreeCanopy.
            cKind.SelectedIndex = Math.Max(0, Array.IndexOf(Shown, p.Kind));
            cOutline.SelectedIndex = (int)p.Outline;
            Set(nW, p.Width); Set(nD, p.Depth); Set(nH, p.Height); Set(nSize, p.Size); Set(nSeed, p.Seed);
            Set(nCols, p.Columns); Set(nBranches, p.Branches); chkTwigs.Checked = p.Twigs;
            // Fractions are shown as percentages: a BranchHeight of 0.6 appears as 60, and Read
            // divides it back to 0.6.
            Set(nColR, p.ColumnRadius); Set(nBranchH, p.BranchHeight * 100d); Set(nSpread, p.BranchSpread);
            Set(nFunnel, p.Funnel); Set(nWaves, p.Waves);
            Set(nThick, p.Thickness); Set(nSpacing, p.Spacing); chkGlass.Checked = p.Glass;
            // Stored perforation indices are clamped into each name list, so a value of 99 selects
            // the last entry instead of throwing.
            cPTile.SelectedIndex = Math.Max(0, Math.Min(OrganicModel.PerfTileNames.Length - 1, p.PerfTile));
            cPHole.SelectedIndex = Math.Max(0, Math.Min(OrganicModel.PerfHoleNames.Length - 1, p.PerfHole));
            cPDriver.SelectedIndex = Math.Max(0, Math.Min(OrganicModel.PerfDriverNames.Length - 1, p.PerfDriver));
            Set(nPCell, p.PerfCell); Set(nPMin, p.PerfMin * 100d); Set(nPMax, p.PerfMax * 100d);
            Set(nPRim, p.PerfRim); Set(nPRot, p.PerfRot); Set(nPFreq, p.PerfFreq);
            Set(nPAttX, p.PerfAttX * 100d); Set(nPAttY, p.PerfAttY * 100d); Set(nPAttR, p.PerfAttR * 100d);
            chkPInv.Checked = p.PerfInvert; pImg = p.PerfImage ?? "";
            cForm.SelectedIndex = (int)p.Form;
            cSupport.SelectedIndex = (int)p.Support;
            cCover.SelectedIndex = (int)p.Cover;
            Set(nOpenPct, p.Open * 100d); Set(nLouver, p.LouverAngle);
            Set(nCell, p.CellSize); Set(nGrad, p.CellGradient * 100d);
            Set(nOpen, p.Opening * 100d); Set(nRound, p.Roundness * 100d);
            SelectMaterial(cMain, p.MainMaterial);
            SelectMaterial(cSecond, p.SecondMaterial);
            SelectMaterial(cStruct, p.StructureMaterial);
            // The view angle and elevation are not part of the parameters. They are seeded with
            // 35° and 28° only while still at 0 or near the minimum, so loading a preset keeps a
            // view the user has set.
            if (nView.Value == 0) Set(nView, 35d);
            if (nElev.Value < 6) Set(nElev, 28d);
            // Closing lines belong to the parameters, so they are reloaded along with the rest.
            closing.Load(p.CloseOn, p.CloseLines);
            Loading = wasLoading; Changed();
        }

        /// <summary>
        /// Builds a fresh parameters object from the controls and turns percentage boxes back into
        /// fractions. Negative combo indices are treated as 0.
        /// </summary>
        private OrganicParameters Read()
        {
            // BaseX, BaseY and BaseZ have no controls, so they come from basis and an edited
            // canopy keeps its placement.
            var p = new OrganicParameters
            {
                Kind = Shown[Math.Max(0, cKind.SelectedIndex)],
                Outline = (CanopyOutline)Math.Max(0, cOutline.SelectedIndex),
                Width = (double)nW.Value, Depth = (double)nD.Value, Height = (double)nH.Value,
                Size = (double)nSize.Value, Seed = (int)nSeed.Value,
                Columns = (int)nCols.Value, Branches = (int)nBranches.Value, Twigs = chkTwigs.Checked,
                ColumnRadius = (double)nColR.Value, BranchHeight = (double)nBranchH.Value / 100d,
                BranchSpread = (double)nSpread.Value, Funnel = (double)nFunnel.Value, Waves = (double)nWaves.Value,
                Thickness = (double)nThick.Value, Spacing = (double)nSpacing.Value, Glass = chkGlass.Checked,
                CellSize = (double)nCell.Value, CellGradient = (double)nGrad.Value / 100d,
                Opening = (double)nOpen.Value / 100d, Roundness = (double)nRound.Value / 100d,
                Form = (CanopyForm)Math.Max(0, cForm.SelectedIndex),
                Support = (CanopySupport)Math.Max(0, cSupport.SelectedIndex),
                Cover = (CanopyCover)Math.Max(0, cCover.SelectedIndex),
                Open = (double)nOpenPct.Value / 100d, LouverAngle = (double)nLouver.Value,
                PerfTile = Math.Max(0, cPTile.SelectedIndex), PerfHole = Math.Max(0, cPHole.SelectedIndex), PerfDriver = Math.Max(0, cPDriver.SelectedIndex),
                PerfCell = (double)nPCell.Value, PerfMin = (double)nPMin.Value / 100d, PerfMax = (double)nPMax.Value / 100d,
                PerfRim = (double)nPRim.Value, PerfRot = (double)nPRot.Value, PerfFreq = (double)nPFreq.Value,
                PerfAttX = (double)nPAttX.Value / 100d, PerfAttY = (double)nPAttY.Value / 100d, PerfAttR = (double)nPAttR.Value / 100d,
                PerfInvert = chkPInv.Checked, PerfImage = pImg,
                MainMaterial = MatName(cMain), SecondMaterial = MatName(cSecond), StructureMaterial = MatName(cStruct),
                BaseX = basis.BaseX, BaseY = basis.BaseY, BaseZ = basis.BaseZ,
                CloseOn = closing.On, CloseLines = closing.Lines
            };
            return p;
        }

        /// <summary>The highest point the canopy reaches over each spot of the bed — so a closing line can be
        /// drawn up onto the roof surface instead of lying on the floor.</summary>
        private double[,] Roof(OrganicResult r, double W, double D)
        {
            if (r == null) return null;
            // The cache hits only for the same result object (reference equality) and the same
            // width and depth, so a rebuilt result always gives a fresh grid.
            if (ReferenceEquals(r, roofOf) && roofZ != null && roofW == W && roofD == D) return roofZ;
            var z = new double[RoofN, RoofN];
            for (int i = 0; i < RoofN; i++)
                for (int j = 0; j < RoofN; j++) z[i, j] = double.NaN;
            Action<P3> put = delegate(P3 q)
            {
                // Model coordinates are centred on the origin, so half the size is added before
                // scaling. With W = 20, X = −10 maps to column 0 and X = 0 to 36, while X = +10
                // gives 72 and falls outside the grid.
                int cx = (int)Math.Floor((q.X + W / 2) / W * RoofN), cy = (int)Math.Floor((q.Y + D / 2) / D * RoofN);
                if (cx < 0 || cy < 0 || cx >= RoofN || cy >= RoofN) return;
                // Keeps the maximum per cell, so the grid records the top surface and ignores
                // anything lower in the same cell.
                if (double.IsNaN(z[cx, cy]) || q.Z > z[cx, cy]) z[cx, cy] = q.Z;
            };
            // Each triangle is sampled at seven points: its corners, its centroid and its edge
            // midpoints. Large triangles can still leave empty cells, and RoofAt searches
            // neighbouring cells to cover those gaps.
            Action<P3, P3, P3> tri = delegate(P3 a, P3 b, P3 c)
            {
                put(a); put(b); put(c);
                P3 m = (a + b + c) * (1.0 / 3.0);
                put(m); put((a + b) * 0.5); put((b + c) * 0.5); put((c + a) * 0.5);
            };
            foreach (var m in r.Main)
                foreach (var f in m.F) tri(m.V[f[0]], m.V[f[1]], m.V[f[2]]);
            foreach (var m in r.Second)
                foreach (var f in m.F) tri(m.V[f[0]], m.V[f[1]], m.V[f[2]]);
            // Tiles add their outline points plus the outline average; a tile with an empty
            // outline adds nothing.
            foreach (var t in r.Tiles) { var c = new P3(0, 0, 0);
                foreach (var q in t.Outer) { put(q); c += q; }
                if (t.Outer.Count > 0) put(c * (1.0 / t.Outer.Count)); }
            // For slat or rib prisms only the B end-face corners are sampled.
            foreach (var bb in r.MainPrisms)
                foreach (var q in bb.B) put(q);
            roofOf = r; roofZ = z; roofW = W; roofD = D;
            return z;
        }
        /// <summary>
        /// Looks up the roof height at a pad point, with x in 0..W and y in 0..D rather than
        /// centred. It checks the cell itself, then the 3×3 and 5×5 neighbourhoods, and returns the
        /// highest value in the first ring that has any data, or NaN if none does.
        /// </summary>
        private static double RoofAt(double[,] z, double W, double D, double x, double y)
        {
            // For example, with W = 20 an x of 5 falls in column 18.
            int cx = (int)Math.Floor(x / W * RoofN), cy = (int)Math.Floor(y / D * RoofN);
            for (int ring = 0; ring <= 2; ring++)
            {
                double best = double.NaN;
                for (int i = cx - ring; i <= cx + ring; i++)
                    for (int j = cy - ring; j <= cy + ring; j++)
                    {
                        if (i < 0 || j < 0 || i >= RoofN || j >= RoofN || double.IsNaN(z[i, j])) continue;
                        if (double.IsNaN(best) || z[i, j] > best) best = z[i, j];
                    }
                if (!double.IsNaN(best)) return best;
            }
            return double.NaN;
        }
        /// <summary>The canopy shown from above — backdrop for the pad.</summary>
        private void RoofBackdrop(Graphics g, Func<double, double, PointF> P)
        {
            var p = padP ?? basis;
            double W = Math.Max(0.5, p.Width), D = Math.Max(0.5, p.Depth);
            // lastR is null until the preview first draws something, so before that the backdrop
            // stays blank.
            double[,] z = Roof(lastR, W, D);
            if (z == null) return;
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (double v in z) if (!double.IsNaN(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            for (int i = 0; i < RoofN; i++)
                for (int j = 0; j < RoofN; j++)
                    if (!double.IsNaN(z[i, j]))
                    {
                        // A flat roof, with hi equal to lo, is drawn at full strength instead of
                        // dividing by zero.
                        double t = hi > lo ? (z[i, j] - lo) / (hi - lo) : 1;
                        // The rectangle runs from the (i, j+1) grid corner to the (i+1, j) corner,
                        // and 0.6 px is added to each side so neighbouring cells overlap with no
                        // hairline gaps.
                        var a = P(W * i / (double)RoofN, D * (j + 1) / (double)RoofN);
                        var c = P(W * (i + 1) / (double)RoofN, D * j / (double)RoofN);
                        using (var br = new SolidBrush(Color.FromArgb((int)(40 + 50 * t), 236, 226, 204)))
                            g.FillRectangle(br, a.X, a.Y, c.X - a.X + 0.6f, c.Y - a.Y + 0.6f);
                    }
        }
        /// <summary>
        /// Adds the closing lines to the 3D scene as gold polylines draped over the roof. Each
        /// point sits 0.15 m above the highest surface near it, and a point with no roof over it
        /// breaks the line.
        /// </summary>
        private void RoofLines(Scene3D sc, OrganicParameters p, OrganicResult r)
        {
            double W = Math.Max(0.5, p.Width), D = Math.Max(0.5, p.Depth);
            // Placed returns polylines in pad coordinates (0..W, 0..D); with none there is nothing
            // to draw and the grid is not built.
            var placed = ClosingLinesEditor.Placed(p.CloseOn, p.CloseLines, W, D);
            if (placed.Count == 0) return;
            double[,] z = Roof(r, W, D);
            if (z == null) return;
            const float lift = 0.15f;   // just clear of the surface, so the gold reads over it
            foreach (var poly in placed)
            {
                P3 last = new P3(0, 0, 0); bool have = false;
                foreach (var q in poly)
                {
                    double hz = RoofAt(z, W, D, q.X, q.Y);
                    if (double.IsNaN(hz)) { have = false; continue; }   // not under the canopy — the line stops here
                    // Converts back to the model's centred coordinates before the point goes into
                    // the scene.
                    var cur = new P3(q.X - W / 2, q.Y - D / 2, hz + lift);
                    if (have) sc.Line(last, cur, ClosingLinesEditor.LineGold, 2.6f, false);
                    last = cur; have = true;
                }
            }
        }
        /// <summary>
        /// The closing editor's state is the only extra state this dialog hands to the base class's
        /// state hooks.
        /// </summary>
        protected override string ExtraState()
        {
            return closing.State();
        }
        protected override void RestoreExtra(string state)
        {
            closing.Restore(state);
        }

        /// <summary>
        /// Refreshes the pad and padP, then shows only the controls that matter for the selected
        /// kind and relabels shared boxes to match it. Architectural mode then overrides the common
        /// rules.
        /// </summary>
        protected override void OnChanged()
        {
            // padP is refreshed on every change, so the pad's size callback and backdrop follow
            // the current width and depth.
            closing.Sync();
            padP = Read();
            var k = Shown[Math.Max(0, cKind.SelectedIndex)];
            // These kinds use the Voronoi cell settings, and the whole cell card is hidden for all
            // other kinds.
            bool cellDriven = k == OrganicKind.TreeCanopy || k == OrganicKind.FunnelUmbrellas
                || k == OrganicKind.WaveCanopy || k == OrganicKind.CellularShell;
            bool branchy = k == OrganicKind.TreeCanopy || k == OrganicKind.WaveCanopy;
            sCells.Visible = cellDriven;
            Vis(cOutline, k == OrganicKind.TreeCanopy || k == OrganicKind.FunnelUmbrellas || k == OrganicKind.CellularShell
                || k == OrganicKind.TensileSails || k == OrganicKind.WaffleParasol || k == OrganicKind.EtfeCushions);
            Vis(nSize, k == OrganicKind.HyparUmbrellas || k == OrganicKind.TensileSails || k == OrganicKind.FoldedPlate || k == OrganicKind.LotusPetals || k == OrganicKind.EtfeCushions || k == OrganicKind.HaloRing);
            Vis(nCols, k != OrganicKind.CellularShell && k != OrganicKind.RibVault && k != OrganicKind.LotusPetals);
            Vis(nBranches, branchy || k == OrganicKind.LotusPetals);
            Vis(chkTwigs, branchy || k == OrganicKind.LotusPetals);
            Vis(nBranchH, branchy);
            Vis(nSpread, branchy || k == OrganicKind.FunnelUmbrellas || k == OrganicKind.WaffleParasol || k == OrganicKind.EtfeCushions);
            Vis(nColR, k != OrganicKind.CellularShell && k != OrganicKind.RibVault);
            Vis(nFunnel, k != OrganicKind.CellularShell && k != OrganicKind.TensileSails && k != OrganicKind.EtfeCushions);
            Vis(nWaves, k != OrganicKind.TensileSails && k != OrganicKind.EtfeCushions);
            Vis(nThick, k != OrganicKind.EtfeCushions);
            Vis(nSpacing, k == OrganicKind.WaffleParasol || k == OrganicKind.RibVault);
            Vis(chkGlass, cellDriven || k == OrganicKind.RibVault);
            Vis(cSecond, cellDriven || k == OrganicKind.RibVault || k == OrganicKind.EtfeCushions);
            Labels[nSize].Text = k == OrganicKind.HaloRing ? "Ring width (m)" : k == OrganicKind.EtfeCushions ? "Cushion size (m)" : k == OrganicKind.LotusPetals ? "Petal length (m)" : k == OrganicKind.FoldedPlate ? "Fold width (m)" : k == OrganicKind.TensileSails ? "Sail length (m)" : k == OrganicKind.HyparUmbrellas ? "Umbrella size (m)" : "Module size (m)";
            Labels[nFunnel].Text = k == OrganicKind.HaloRing ? "Dish (m)" : k == OrganicKind.LotusPetals ? "Petal rise (m)" : k == OrganicKind.CantileverWing ? "Lift at the tip (m)" : k == OrganicKind.FoldedPlate ? "Fold height (m)" : k == OrganicKind.RibVault ? "Rib depth (m)" : k == OrganicKind.WaffleParasol ? "Parasol depth (m)" : "Funnel depth (m)";
            Labels[nBranches].Text = k == OrganicKind.LotusPetals ? "Petals" : "Branches per tree";
            chkTwigs.Text = k == OrganicKind.LotusPetals ? "Second inner ring of petals" : "Split branches into twigs";
            Labels[nThick].Text = k == OrganicKind.WaffleParasol || k == OrganicKind.RibVault ? "Slat / rib thickness (m)" : "Thickness (m)";
            bool arch = k == OrganicKind.Architectural;
            Vis(cForm, arch); Vis(cSupport, arch);
            Vis(cCover, arch); Vis(nOpenPct, arch); Vis(nLouver, arch);
            // Architectural mode takes over the shared boxes with its own meanings. It sets
            // visibility and labels for them explicitly, replacing whatever the kind rules above
            // chose.
            if (arch)
            {
                Vis(cOutline, false);
                Vis(nSize, true); Vis(nCols, true); Vis(nBranches, false);
                Vis(chkTwigs, false); Vis(nBranchH, false); Vis(nSpread, false); Vis(nColR, true);
                Vis(nFunnel, true); Vis(nWaves, true); Vis(nThick, true); Vis(nSpacing, true);
                Vis(chkGlass, false); Vis(cSecond, true);
                Labels[nSize].Text = "Post spacing (m)"; Labels[nCols].Text = "Arms / spokes";
                Labels[nFunnel].Text = "Rise (m)"; Labels[nWaves].Text = "Waves / folds / peaks";
                Labels[nSpacing].Text = "Grid / slat spacing (m)"; Labels[nThick].Text = "Slab thickness (m)";
                Labels[nH].Text = "Eave height (m)";
                CanopyCover cv = (CanopyCover)Math.Max(0, cCover.SelectedIndex);
                // The slat angle is shown only for the louver and timber slat coverings.
                Vis(nLouver, cv == CanopyCover.Louvers || cv == CanopyCover.TimberSlats);
                bool perf = cv == CanopyCover.PerforatedShell;
                // The perforation card shows only for the perforated shell covering. Which of its
                // boxes appear depends on the driver index: the two point boxes for drivers 0, 10
                // and 11, frequency for 2, 3, 10 and 11, and reach only for 0.
                ShowCard(sPerf, perf);
                int drv = Math.Max(0, cPDriver.SelectedIndex);
                bool tilt = drv == 0 || drv == 10 || drv == 11;
                Vis(nPFreq, perf && (drv == 2 || drv == 3 || drv == 10 || drv == 11));
                Vis(nPAttX, perf && tilt); Vis(nPAttY, perf && tilt); Vis(nPAttR, perf && drv == 0);
            }
            else
            {
                ShowCard(sPerf, false);
            }
            // Architectural mode renames the Columns, height and Waves boxes and the common rules
            // never reset them, so they are restored here when another kind is chosen.
            if (!arch) { Labels[nCols].Text = "Columns"; Labels[nH].Text = "Height (m)"; Labels[nWaves].Text = "Waves (m)"; }
            // The preview angle box also drives the base class's ViewAngle.
            ViewAngle = (float)nView.Value;
        }

        protected override void OnAccept()
        {
            Result = Read();
        }

        // ---------- preview ----------

        protected override void Draw(Graphics g, int w, int h)
        {
            // Rebuilds the model for the current controls through the live cache and renders it.
            // The info line then reports the part counts and warns when the model is heavy.
            var p = Read();
            if (live == null) live = new LiveCache<OrganicResult>(this, Redraw);
            bool stale;
            // The cache is keyed by the serialized parameters, so identical settings reuse a
            // build. stale means the returned result belongs to earlier settings while a newer
            // build is pending, and null means nothing has been built yet.
            var build = live.Get(SettingsStore.Serialize(p), () => OrganicModel.BuildShared(p), 150, out stale);
            if (build == null) { Info.Text = Loc.T("Updating the preview..."); return; }
            if (stale) Info.Text = Loc.T("Updating the preview...");
            var r = build;
            // Material colours fall back to fixed defaults when no material colour is available.
            Color mainCol = MatColor(cMain, Color.FromArgb(236, 230, 218));
            Color glassCol = MatColor(cSecond, Color.FromArgb(120, 170, 185));
            Color structCol = MatColor(cStruct, Color.FromArgb(220, 214, 200));

            var sc = new Scene3D();
            foreach (var m in r.Main) sc.Mesh(m, mainCol, false);
            // Glass or cushion meshes are drawn with alpha 200, so the structure behind them shows
            // through.
            foreach (var m in r.Second) sc.Mesh(m, Color.FromArgb(200, glassCol), false);
            foreach (var m in r.Structure) sc.Mesh(m, structCol, false);
            foreach (var b in r.MainPrisms) sc.Prism(b.A, b.B, mainCol);
            foreach (var b in r.StructurePrisms) sc.Prism(b.A, b.B, structCol);
            foreach (var b in r.SecondPrisms) sc.Prism(b.A, b.B, glassCol);
            foreach (var t in r.Tiles) sc.Mesh(OrganicModel.TileMesh(t), mainCol, true);
            foreach (var b in r.Beams)
            {
                var pr = BoxOf(b);
                // Beam slots choose the colour: 0 uses the canopy material, 1 uses glass and any
                // other value uses the structure material.
                sc.Prism(pr.A, pr.B, b.Slot == 0 ? mainCol : b.Slot == 1 ? glassCol : structCol);
            }
            // Tube smoothness drops as the count rises. 300 tubes get 14 segments, 500 get 10 and
            // 2000 get 6, which keeps large frames quick to draw.
            int seg = r.Tubes.Count > 1500 ? 6 : r.Tubes.Count > 400 ? 10 : 14;
            foreach (var t in r.Tubes)
                sc.Tube(t.A, t.B, Math.Max(0.004, t.R0), Math.Max(0.004, t.R1), structCol, seg);
            foreach (var m in r.Mullions) sc.Line(m.A, m.B, Color.FromArgb(220, Shade(structCol, 0.55)), 1.0f, false);

            // An empty scene leaves lastR as it was, so the backdrop keeps showing the last canopy
            // that had geometry.
            if (sc.FaceCount == 0) { Info.Text = "Nothing to show - adjust the size."; return; }
            lastR = r;
            // A failure while draping closing lines is logged and skipped, so the canopy itself
            // still renders.
            try { RoofLines(sc, p, r); } catch (Exception ex) { Log.Write("canopy lines: " + ex.Message); }
            sc.Render(g, w, h, (double)nView.Value, (double)nElev.Value, true, 40f);

            // Later counts override earlier ones: mullions replace tubes, and slats replace both.
            // Tiles go in front of whatever is left, so 120 tiles, 30 beams and 40 tubes read "120
            // panels · 30 members · 40 column / branch members".
            string extra = r.Tubes.Count > 0 ? r.Tubes.Count.ToString() + " column / branch members" : "";
            if (r.Mullions.Count > 0) extra = r.Mullions.Count.ToString() + " mullions";
            if (r.MainPrisms.Count > 0)
                extra = r.MainPrisms.Count.ToString() + " slats / ribs" + (r.Tubes.Count > 0 ? "   ·   " + r.Tubes.Count.ToString() + " members" : "");
            if (r.Tiles.Count > 0)
                extra = r.Tiles.Count.ToString() + " panels" + (r.Beams.Count > 0 ? "   ·   " + r.Beams.Count.ToString() + " members" : "") + (extra.Length > 0 ? "   ·   " + extra : "");
            else if (r.Beams.Count > 0 && extra.Length == 0) extra = r.Beams.Count.ToString() + " members";
            // Only main-surface triangles are counted and shown in whole thousands, so 2500 shows
            // as "2k". Above 90000 a warning about build time is added.
            int tris = 0; foreach (var m in r.Main) tris += m.F.Count;
            Info.Text = (stale ? Loc.T("Updating the preview...") + "   ·   " : "")
                + (tris > 0 ? (tris / 1000).ToString() + "k surface triangles   ·   " : "") + extra
                + (tris > 90000 ? "   ·   heavy model, building may take a few minutes" : "");
        }
        /// <summary>
        /// Turns a beam into a box prism with a W×D rectangle at each end. The rectangle's depth
        /// follows the beam's Up vector with its component along the axis removed, and its width
        /// lies along the side vector, which is the cross product of axis and up.
        /// </summary>
        private static Prism3 BoxOf(Beam3 b)
        {
            P3 axis = (b.B - b.A).Unit; P3 up = b.Up - axis * Dot(b.Up, axis);
            // When Up is parallel to the axis, world Z is used instead, unless the beam is nearly
            // vertical (|axis.Z| ≥ 0.9), in which case world X is used. For a vertical beam with
            // Up = Z, the result is X.
            if (up.Len < 1e-6) up = Math.Abs(axis.Z) < 0.9 ? new P3(0, 0, 1) : new P3(1, 0, 0);
            up = up.Unit; P3 side = Cross(axis, up).Unit;
            Func<P3, List<P3>> c = delegate(P3 o) { return new List<P3> { o - side * (b.W / 2) - up * (b.D / 2), o + side * (b.W / 2) - up * (b.D / 2), o + side * (b.W / 2) + up * (b.D / 2), o - side * (b.W / 2) + up * (b.D / 2) }; };
            return new Prism3() { A = c(b.A), B = c(b.B) };
        }
        /// <summary>
        /// Draws a tube as a flat 2D stroke with a width of at least 1.5 px, scaled from the two
        /// end radii by k. A thinner white stroke, offset left by 18% of the width, is drawn over
        /// it as a highlight.
        /// </summary>
        private static void DrawTube(Graphics g, Tube3 t, Func<P3, PointF> raw, Func<PointF, PointF> S, float k, Color c)
        {
            float w = Math.Max(1.5f, (float)(t.R0 + t.R1) * k);
            using (var pen = new Pen(Shade(c, 0.78), w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(pen, S(raw(t.A)), S(raw(t.B)));                                            // body
            using (var pen = new Pen(Color.FromArgb(150, Color.White), Math.Max(1, w * 0.3f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { var a = S(raw(t.A)); var b2 = S(raw(t.B)); g.DrawLine(pen, a.X - w * 0.18f, a.Y, b2.X - w * 0.18f, b2.Y); } // shade down one side
        }
        /// <summary>
        /// Scales the RGB channels by k, clamps them at 255 and keeps alpha: 0.55 darkens the
        /// mullion colour and 0.78 the tube body.
        /// </summary>
        private static Color Shade(Color c, double k)
        {
            return Color.FromArgb(c.A,
                (int)Math.Min(255, c.R * k), (int)Math.Min(255, c.G * k), (int)Math.Min(255, c.B * k));
        }
        private static P3 Cross(P3 a, P3 b)
        {
            return new P3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        private static double Dot(P3 a, P3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }
}
