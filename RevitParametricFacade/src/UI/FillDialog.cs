/*
 * Edits the parameters for filling boundary loops with copies of an element, previewing the result
 * in plan. The constructor builds the Layout, Limits and Randomisation sections, then LoadP copies
 * the starting parameters into the controls. OnChanged shows only the controls that the chosen
 * layout and check boxes use. Draw reads the controls fresh on each paint, runs ArrayModel.Fill on
 * the loops and reports the copy count and any overlaps. Accepting stores the same Read() snapshot
 * in Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Core = RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // ===================================================================
    //  ELEMENT FILLER - fill a boundary with copies of an element
    // ===================================================================
    public class FillDialog : DialogBase
    {
        /// <summary>
        /// Assigned only in OnAccept, so it stays null unless the dialog is accepted.
        /// </summary>
        public Core.FillParameters Result;
        readonly Core.FillParameters basis;
        readonly List<List<Core.Pt2>> loops;
        readonly Core.Footprint fp;
        /// <summary>
        /// Marker size passed to PlanPreview, kept at 0.2 or more.
        /// </summary>
        double mark;
        ComboBox cLayout, cParam;
        NumericUpDown nSp, nSpY, nCopies, nMargin, nMinD, nAngle, nWander, nSeed, nFrom, nTo, nMin, nMax, nMaxC;
        CheckBox chkOverlap, chkRot, chkResize, chkDirect;

        public FillDialog(Core.FillParameters init, List<List<Core.Pt2>> boundary, List<string> sizeParams,
            double elementSizeM, string elementName, string boundaryName)
            : this(init, boundary, sizeParams, null, elementName, boundaryName)
        {
            // The chained constructor has already set mark to 1, because the footprint is null.
            // This line then replaces it with the given element size.
            mark = Math.Max(0.2, elementSizeM);
        }

        public FillDialog(Core.FillParameters init, List<List<Core.Pt2>> boundary, List<string> sizeParams,
            Core.Footprint footprint, string elementName, string boundaryName)
            : base("Element filler", "Boundary: " + boundaryName + "   ·   Element: " + elementName, "Fill", null)
        {
            basis = init ?? new Core.FillParameters(); loops = boundary; fp = footprint;
            // Uses the larger footprint side, floored at 0.2. For example, a 0.15 × 0.10 footprint
            // gives 0.2, and a 0.6 × 0.3 footprint gives 0.6.
            mark = fp != null ? Math.Max(0.2, Math.Max(fp.Width, fp.Depth)) : 1;
            Panel g = Section("Layout");
            // LoadP sets the selection to (int)p.Layout, and Read casts the index back to
            // FillLayout. The order of LayoutNames must therefore match the enum.
            cLayout = Combo(g, "Layout", Core.ArrayModel.LayoutNames, true);
            nSp = Num(g, "Spacing (cm)", 2, 100000, 0, 5);
            nSpY = Num(g, "Row spacing (cm, 0 = same)", 0, 100000, 0, 5);
            nCopies = Num(g, "Copies", 1, 2000, 0, 1);
            nAngle = Num(g, "Grid angle (°)", -180, 180, 0, 5);
            Panel lim = Section("Limits");
            nMargin = Num(lim, "Edge margin (cm)", 0, 100000, 0, 5);
            chkOverlap = Check(lim, "Allow overlapping");
            nMinD = Num(lim, "Min distance (cm)", 0, 100000, 0, 5);
            nMaxC = Num(lim, "Maximum copies", 1, 2000, 0, 10);
            Panel r = Section("Randomisation");
            nWander = Num(r, "Wander (0 - 1)", 0, 1, 2, 0.05M);
            nSeed = Num(r, "Seed (same seed = same layout)", 0, 99999, 0, 1);
            chkRot = Check(r, "Rotate");
            nFrom = Num(r, "From (°)", -360, 360, 0, 5);
            nTo = Num(r, "To (°)", -360, 360, 0, 5);
            chkResize = Check(r, "Resize");
            nMin = Num(r, "Min (×)", 0.05M, 20, 2, 0.05M);
            nMax = Num(r, "Max (×)", 0.05M, 20, 2, 0.05M);
            chkDirect = Check(r, "Convert to direct shape when resizing (true scale)");
            // Index 0 is a placeholder. Read turns it into "", and LoadP falls back to it when
            // ScaleParam is empty or not in the list.
            List<string> pn = new List<string>(new[] { "(choose a size parameter)" });
            if (sizeParams != null) pn.AddRange(sizeParams);
            cParam = Combo(r, "...or vary this size parameter", pn.ToArray(), true);
            LoadP(basis);
        }

        void LoadP(Core.FillParameters p)
        {
            // Saves the current Loading value and restores it at the end instead of forcing it
            // off. Changed() then runs once after all the controls are set.
            bool q = Loading; Loading = true;
            cLayout.SelectedIndex = (int)p.Layout;
            Set(nSp, p.Spacing); Set(nSpY, p.SpacingY); Set(nCopies, p.Copies); Set(nAngle, p.Angle);
            Set(nMargin, p.EdgeMargin); chkOverlap.Checked = p.AllowOverlap; Set(nMinD, p.MinDistance); Set(nMaxC, p.MaxCount);
            Set(nWander, p.Wander); Set(nSeed, p.Seed); chkRot.Checked = p.Rotate;
            Set(nFrom, p.RotFrom); Set(nTo, p.RotTo); chkResize.Checked = p.Resize;
            Set(nMin, p.ResizeMin); Set(nMax, p.ResizeMax); chkDirect.Checked = p.DirectShape;
            int idx = cParam.Items.IndexOf(p.ScaleParam ?? "");
            cParam.SelectedIndex = idx > 0 ? idx : 0;
            Loading = q; Changed();
        }

        Core.FillParameters Read()
        {
            return new Core.FillParameters
            {
                Layout = (Core.FillLayout)Math.Max(0, cLayout.SelectedIndex),
                Spacing = (double)nSp.Value, SpacingY = (double)nSpY.Value,
                Copies = (int)nCopies.Value, Angle = (double)nAngle.Value,
                EdgeMargin = (double)nMargin.Value, AllowOverlap = chkOverlap.Checked,
                MinDistance = (double)nMinD.Value, MaxCount = (int)nMaxC.Value,
                Wander = (double)nWander.Value, Seed = (int)nSeed.Value,
                Rotate = chkRot.Checked, RotFrom = (double)nFrom.Value, RotTo = (double)nTo.Value,
                Resize = chkResize.Checked, ResizeMin = (double)nMin.Value, ResizeMax = (double)nMax.Value,
                DirectShape = chkDirect.Checked,
                ScaleParam = cParam.SelectedIndex > 0 ? (string)cParam.SelectedItem : "" };
        }

        // ---- Interactive overrides: hide the options that do not apply and preview ----

        protected override void OnChanged()
        {
            Core.FillLayout L = (Core.FillLayout)Math.Max(0, cLayout.SelectedIndex);
            // Scatter also counts as random. Scatter sets an explicit number of copies instead of
            // a spacing, and the random layouts hide grid angle and wander.
            bool scat = L == Core.FillLayout.Scatter, rnd = L == Core.FillLayout.Random || scat;
            // Row spacing is shown only for the Grid, Staggered and Rows layouts.
            Vis(nCopies, scat); Vis(nSp, !scat); Vis(nSpY, L == Core.FillLayout.Grid || L == Core.FillLayout.Staggered || L == Core.FillLayout.Rows);
            Vis(nAngle, !rnd); Vis(nWander, !rnd); Vis(nMinD, !chkOverlap.Checked);
            Vis(nFrom, chkRot.Checked); Vis(nTo, chkRot.Checked);
            Vis(nMin, chkResize.Checked); Vis(nMax, chkResize.Checked); Vis(chkDirect, chkResize.Checked);
            // A size parameter can only be chosen when resizing without converting to a direct
            // shape.
            Vis(cParam, chkResize.Checked && !chkDirect.Checked);
        }

        protected override void OnAccept() { Result = Read(); }

        protected override void Draw(Graphics g, int w, int h)
        {
            Core.FillParameters p = Read();
            // Each repaint recomputes the whole fill from the current controls, so the preview
            // always matches what Fill would return.
            List<Core.Placement> pl = Core.ArrayModel.Fill(loops, p);
            PlanPreview.Draw(g, w, h, pl, loops, fp, mark,
                Color.FromArgb(232, 226, 214), Gold, false, false);
            // Overlaps are counted only when overlapping is not allowed; otherwise the warning is
            // suppressed.
            int clash = p.AllowOverlap ? 0 : Core.ArrayModel.Overlaps(pl, fp);
            Info.Text = pl.Count + (pl.Count == 1 ? " copy" : " copies") + "   ·   plan view"
                + (fp != null ? "   ·   element " + fp.Width.ToString("0.00") + " × " + fp.Depth.ToString("0.00") + " m" : "")
                + (clash > 0 ? "   ·   ⚠ " + clash + " touch another copy - raise Min distance / spacing" : "");
        }
    }
}
