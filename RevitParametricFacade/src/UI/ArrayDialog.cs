/*
 * Collects the settings for copying one picked element, or a group of them, into an array, and
 * draws a live plan preview of the result. The constructor builds sections of number boxes, lists
 * and check boxes. LoadP copies an ArrayParameters into them, and Read builds a fresh
 * ArrayParameters from them whenever the preview, the row grid or the result needs it. The mode is
 * three-way state: tiersMode and pathMode win over the cMode list, and OnChanged uses that mode to
 * show, hide and relabel controls, reset defaults on entering tiered or contour modes, and refill
 * the row-height grid. Model picks are not made here: BarPick, BarAlt, the buttons and OnGo set
 * the Pick flags, store Result and close with Yes, and SetElement, SetTiers, SetPath and SetGroup
 * take the picked data back in. Row-height overrides live only in the rowHeights string, which
 * grid edits change and ExtraState/RestoreExtra carry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Dialog for every array type. Most types are chosen from the list. OnTiers and AlongPath are
    /// never chosen there: the tiersMode and pathMode flags stand for them, and they win over the
    /// list. Picking in the model closes the dialog with Yes, and the caller reopens it with
    /// Result.
    /// </summary>
    public class ArrayDialog : DialogBase
    {
        /// <summary>
        /// Filled by OnAccept from Read(). Every pick button calls OnAccept before it closes with
        /// Yes, so the settings shown at that moment are here when the dialog is rebuilt.
        /// </summary>
        public ArrayParameters Result;
        /// <summary>
        /// The parameters the dialog opened with, or defaults if null was passed. Besides the first
        /// LoadP, SetSeatTypes uses it to reselect the saved seat type once the list of types
        /// arrives.
        /// </summary>
        private readonly ArrayParameters basis;
        /// <summary>
        /// Larger of footprint width and depth, never below 0.2 m. Passed as a size to
        /// PlanPreview.Draw and DrawGuide, and recomputed whenever fp changes.
        /// </summary>
        private double mark;
        /// <summary>
        /// Footprint of the element or of the arranged group. Used for generated layouts, as the
        /// seat shape when no seat type is chosen, and for the size shown in the info line.
        /// </summary>
        private Footprint fp;
        private string elementName;
        public bool PickSource;
        protected override int PreviewHeight { get { return 300; } }

        private Button btnSrc;
        /// <summary>
        /// Starts true. When false, the pick actions first close to pick the element to copy, with
        /// any tier or path pick queued after it.
        /// </summary>
        public bool HasElement = true;
        private ComboBox cMode, cScale, cParam, cMeasure;
        private NumericUpDown nX, nY, nZ;
        private NumericUpDown nSX, nSY, nSZ, nR, nAng, nStep, nRandR, nRandO, nAmp, nLen;
        private NumericUpDown nMin, nMax, nSeed, nOX, nOY, nOZ;
        private CheckBox chkFace, chkDirect, chkStagger;
        private NumericUpDown nStageL, nStageW, nAisles, nAisleW, nPolySides;
        private ComboBox cSides, cFacing;
        private Panel secRows, secModel, secPos, secRot, secScale;
        private NumericUpDown nRowsStep;
        private DataGridView grid;
        private Button btnEven;
        private Label lblRowsHelp;
        /// <summary>
        /// Set while FillGrid rewrites the grid, so the SelectionChanged and CellEndEdit handlers
        /// ignore changes made by code rather than by the user.
        /// </summary>
        private bool gridBusy;
        /// <summary>
        /// When true, the mode is OnTiers whatever cMode shows. Read and OnChanged test it before
        /// pathMode, so it wins if both are set.
        /// </summary>
        private bool tiersMode;
        private List<TierFace> tiers;
        public bool PickTiers;
        private Button btnPickTiers;
        private Label lblTiers;
        private ComboBox cSeat;
        private NumericUpDown nBackGap, nEndMargin;
        private CheckBox chkFlip;
        /// <summary>
        /// Mode seen at the previous OnChanged. The -1 start value means the first refresh is not
        /// treated as a switch from a plain mode, so loaded values are not overwritten by tiered
        /// defaults.
        /// </summary>
        private ArrayMode lastMode = (ArrayMode)(-1);
        /// <summary>
        /// Per-row height overrides, in the text form ArrayModel.JoinOverrides writes and
        /// RowOverrides reads back. An empty string means every row sits at its automatic level.
        /// </summary>
        private string rowHeights = "";
        /// <summary>
        /// Grid row highlighted in the preview and summarised in the info line; -1 means none.
        /// FillGrid resets it when the row count shrinks below it.
        /// </summary>
        private int selRow = -1;

        private bool pathMode;
        /// <summary>
        /// Picked path as points. Index 0 and 1 of each point are used as plan X and Y. The path
        /// counts as picked only with two or more points.
        /// </summary>
        private List<double[]> path;
        private string pathName = "";
        private Panel secPath;
        private CheckBox chkPathCount, chkPathTangent;
        public bool PickPath;
        /// <summary>
        /// Used only when ElementCount is above 1. OnChanged arranges these footprints with
        /// groupTurns and the group gap into one combined footprint that replaces fp.
        /// </summary>
        private List<Footprint> groupMembers;
        private List<double> groupTurns;
        private Panel secGroup;
        private NumericUpDown nGroupGap;
        public int ElementCount = 1;
        public List<TierFace> Tiers { get { return tiers; } }
        public List<double[]> Path { get { return path; } }
        private bool OnTiersMode { get { return tiersMode; } }

        /// <summary>
        /// Builds a square box footprint of the given size and 1 m high, with each side at least
        /// 0.2 m. For example, 0.1 gives 0.2 × 0.2 × 1, and 0.6 gives 0.6 × 0.6 × 1.
        /// </summary>
        public ArrayDialog(ArrayParameters init, List<string> sizeParams, double elementSizeM, string elementName)
            : this(init, sizeParams, Footprint.Box(Math.Max(0.2, elementSizeM), Math.Max(0.2, elementSizeM), 1.0), elementName) { }

        public ArrayDialog(ArrayParameters init, List<string> sizeParams, Footprint footprint, string elementName)
            : base("Smart Array", "Copies of " + elementName + " · real size, gaps, rotation, scaling and randomness", "Create array", null)
        {
            basis = init ?? new ArrayParameters();
            this.elementName = elementName ?? "the element";
            fp = footprint ?? Footprint.Box(1, 1, 1);
            // Example: a 0.6 × 0.45 footprint gives mark 0.6, and a 0.1 × 0.15 one gives 0.2.
            mark = Math.Max(0.2, Math.Max(fp.Width, fp.Depth));

            Panel s1 = Section("Mode");
            btnSrc = new Button { Text = "Element: " + this.elementName + "   ·   pick another...", Width = 292, Height = 32,
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 2, 0, 6), Font = new Font("Segoe UI Semibold", 9F),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            btnSrc.FlatAppearance.BorderColor = Gold;
            // OnAccept runs first, so Result holds the current settings when the caller reopens
            // the dialog after the new element is picked.
            btnSrc.Click += delegate { OnAccept(); PickSource = true; DialogResult = DialogResult.Yes; Close(); };
            T(s1).Controls.Add(btnSrc);
            T(s1).SetColumnSpan(btnSrc, 2);
            cMode = Combo(s1, "Array type", ArrayModel.ModeNames, true);
            // Any choice from the list leaves tiers or path mode. The Loading check matters: LoadP
            // sets this index to 0 while in those modes, and without the check that would clear
            // the flags LoadP has just set.
            cMode.SelectedIndexChanged += delegate { if (Loading) return; if (tiersMode || pathMode) { tiersMode = false; pathMode = false; Changed(); } };

            secModel = Section("Tiers in the model");
            btnPickTiers = new Button { Text = "Pick the tiers in the model...", Width = 292, Height = 32,
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 2, 0, 4), Font = new Font("Segoe UI Semibold", 9F) };
            btnPickTiers.FlatAppearance.BorderColor = Gold;
            // Same close-with-Yes pattern as the element button, but it asks for the tiers to be
            // picked. Result is saved first.
            btnPickTiers.Click += delegate { OnAccept(); PickTiers = true; DialogResult = DialogResult.Yes; Close(); };
            // Registers BarPick and BarAlt as the select bar's two actions. UpdateBar later
            // replaces the texts with ones that match the current state.
            SelectBar("Pick the element", "", BarPick, "Pick another element", BarAlt);
            lblTiers = new Label { Text = "Nothing picked yet: click the stepped floors / generic models / in-place tiers, then Finish.",
                AutoSize = false, Width = 292, Height = 46, ForeColor = Muted, Font = new Font("Segoe UI", 8.5F), Margin = new Padding(0, 0, 0, 4) };
            T(secModel).Controls.Add(lblTiers);
            T(secModel).SetColumnSpan(lblTiers, 2);
            // Item 0 always stands for the picked element. Read maps it to an empty SeatType.
            // SetSeatTypes keeps it and lists the real types after it, and SetElement renames it.
            cSeat = Combo(secModel, "Furniture to place on the tiers", new[] { "The element you picked (" + this.elementName + ")" }, true);
            // Free length left at each end of a run of seats on the modelled tiers, from 0 to 20
            // m.
            nEndMargin = Num(secModel, "Free at the run ends (m)", 0, 20, 2, 0.1M);
            chkFlip = Check(secModel, "The seats look the wrong way: turn them");

            secPath = Section("Along the path");
            chkPathCount = Check(secPath, "A fixed number of copies (else space them out)");
            chkPathTangent = Check(secPath, "Turn each copy to follow the path");

            secGroup = Section("Group (several elements)");
            nGroupGap = Num(secGroup, "Gap between the group's elements (m)", 0, 50, 2, 0.05M);
            Panel s2 = Section("Count and spacing");
            // Index 1 means clear gap. Read turns it into ClearGap, and OnChanged uses it to
            // relabel the spacing boxes and, in radial modes, to show the gap instead of the
            // radius.
            cMeasure = Combo(s2, "Spacing measured", new[] { "Centre to centre", "Clear gap between elements" }, false);
            nX = Num(s2, "Count X / along", 1, 2000, 0, 1);
            nY = Num(s2, "Count Y", 1, 500, 0, 1);
            nZ = Num(s2, "Count Z (levels)", 1, 100, 0, 1);
            // The spacing boxes accept negative values, from -1000 to 1000.
            nSX = Num(s2, "Spacing X (m)", -1000, 1000, 2, 0.1M);
            nSY = Num(s2, "Spacing Y (m)", -1000, 1000, 2, 0.1M);
            nSZ = Num(s2, "Spacing Z / rise (m)", -1000, 1000, 2, 0.1M);
            nR = Num(s2, "Radius (m)", 0.1M, 1000, 2, 0.5M);
            nAng = Num(s2, "Total angle (°)", -360, 360, 0, 15);
            chkFace = Check(s2, "Turn copies to face the centre");
            nAmp = Num(s2, "Wave amplitude (m)", 0, 100, 2, 0.1M);
            nLen = Num(s2, "Wave length (m)", 0.5M, 1000, 2, 0.5M);

            Panel sT = Section("Tiered seating (theatres, halls, stadiums)");
            cFacing = Combo(sT, "The original element faces", new[] { "Down in plan (−Y)", "Up in plan (+Y)", "Right (+X)", "Left (−X)", "Auto (away from the backrest)" }, false);
            cFacing.DropDownWidth = 220;
            // Capped at 0.3 m, the same cap ModelSeats applies to TierBackGap, so both views
            // agree.
            nBackGap = Num(sT, "Gap behind each seat (m)", 0, 0.3M, 2, 0.01M);
            // Item order matters: Read stores index + 1 as Sides, so "1 side" is 1 and "4 sides"
            // is 4.
            cSides = Combo(sT, "Rows on", new[] { "1 side (front)", "2 facing sides", "3 sides (U)", "4 sides (all around)" }, false);
            nStageL = Num(sT, "Stage / floor length (m)", 0.5M, 1000, 2, 0.5M);
            nStageW = Num(sT, "Stage / floor width (m)", 0.5M, 1000, 2, 0.5M);
            nPolySides = Num(sT, "Number of sides", 3, 16, 0, 1);
            nAisles = Num(sT, "Aisles across the rows", 0, 40, 0, 1);
            nAisleW = Num(sT, "Aisle width (m)", 0, 20, 2, 0.1M);
            chkStagger = Check(sT, "Shift every other row by half a seat (better views)");

            secRows = Section("Row heights");
            // How many seat rows share one step. ModelSeats, FillGrid and OnRowEdited divide row
            // indices by this to find the step a row belongs to.
            nRowsStep = Num(secRows, "Rows on each step", 1, 10, 0, 1);
            lblRowsHelp = new Label { AutoSize = false, Width = 292, Height = 34, ForeColor = Muted, Font = new Font("Segoe UI", 8.5F), Margin = new Padding(0, 0, 0, 2) };
            T(secRows).Controls.Add(lblRowsHelp);
            T(secRows).SetColumnSpan(lblRowsHelp, 2);
            // Three columns: a read-only row label, an editable height in metres, and a read-only
            // description that FillGrid writes.
            grid = new DataGridView
            {
                Width = 292, Height = 200, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false, GridColor = LineC, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = 26, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Margin = new Padding(0, 2, 0, 4), Font = new Font("Segoe UI", 8.5F)
            };
            grid.RowTemplate.Height = 22;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Side; grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.0F);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 240, 236); grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Row", FillWeight = 26, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            DataGridViewTextBoxColumn colH = new DataGridViewTextBoxColumn { HeaderText = "Height (m)", FillWeight = 38, SortMode = DataGridViewColumnSortMode.NotSortable };
            colH.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(colH);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", FillWeight = 66, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Edits are parsed by OnRowEdited into rowHeights. The grid itself is never the store
            // of the heights.
            grid.CellEndEdit += OnRowEdited;
            // Records the chosen row for the preview highlight. This is skipped while FillGrid is
            // changing the selection itself.
            grid.SelectionChanged += delegate { if (gridBusy) return; selRow = grid.CurrentRow != null ? grid.CurrentRow.Index : -1; Redraw(); };
            // Stops the grid from raising an exception on a bad typed value. OnRowEdited reads the
            // raw text and ignores what it cannot parse.
            grid.DataError += delegate(object o, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            T(secRows).Controls.Add(grid);
            T(secRows).SetColumnSpan(grid, 2);
            btnEven = new Button { Text = "Even steps again (clear my heights)", Width = 292, Height = 28, FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, Margin = new Padding(0, 0, 0, 4), Font = new Font("Segoe UI", 8.5F) };
            // Clearing the overrides puts every row back on its automatic level.
            btnEven.Click += delegate { rowHeights = ""; Changed(); };
            T(secRows).Controls.Add(btnEven);
            T(secRows).SetColumnSpan(btnEven, 2);

            secPos = Section("Position");
            nOX = Num(secPos, "Offset X (m)", -10000, 10000, 2, 0.1M);
            nOY = Num(secPos, "Offset Y (m)", -10000, 10000, 2, 0.1M);
            nOZ = Num(secPos, "Offset Z / elevation (m)", -1000, 1000, 2, 0.1M);
            secRot = Section("Rotation");
            nStep = Num(secRot, "Rotate each copy by (°)", -360, 360, 1, 5);
            nRandR = Num(secRot, "Random rotation ± (°)", 0, 180, 0, 5);
            // This box belongs to the Position section, not the Rotation one, so it shows or hides
            // with secPos.
            nRandO = Num(secPos, "Random offset ± (m)", 0, 50, 2, 0.05M);

            secScale = Section("Scaling");
            cScale = Combo(secScale, "Size variation", ArrayModel.ScaleNames, false);
            // Entry 0 is a placeholder. Read stores an empty ScaleParam for it, and LoadP falls
            // back to it when the saved name is not in the list.
            List<string> compon = new List<string> { "(choose a size parameter)" };
            if (sizeParams != null) compon.AddRange(sizeParams);
            chkDirect = Check(secScale, "True scale (copies become direct shapes)");
            cParam = Combo(secScale, "Size parameter", compon.ToArray(), true);
            nMin = Num(secScale, "Smallest (%)", 1, 1000, 0, 5);
            nMax = Num(secScale, "Largest (%)", 1, 1000, 0, 5);
            nSeed = Num(secScale, "Random seed", 0, 99999, 0, 1);

            // Runs after every control exists, because LoadP writes to all of them.
            LoadP(basis);
        }

        public void SetSeatTypes(List<string> names)
        {
            // The old Loading value is restored rather than cleared, so a call made during another
            // load leaves that load's suppression in place.
            bool was = Loading; Loading = true;
            object prev = cSeat.SelectedItem;
            while (cSeat.Items.Count > 1) cSeat.Items.RemoveAt(1);
            if (names != null) foreach (string n in names) cSeat.Items.Add(n);
            // Reselects the previous choice by value; if that is gone, the saved basis seat type;
            // otherwise item 0. Example: "Chair A" was chosen and the new list lacks it. The index
            // becomes -1, then the basis name is tried, and if that is missing too, Math.Max picks
            // 0.
            int sel = prev != null ? cSeat.Items.IndexOf(prev) : -1;
            if (sel < 0 && !string.IsNullOrEmpty(basis.SeatType)) sel = cSeat.Items.IndexOf(basis.SeatType);
            cSeat.SelectedIndex = Math.Max(0, sel);
            Loading = was;
        }

        private void BarPick()
        {
            // Result is stored before anything else, so the caller can rebuild the dialog with the
            // same settings after the pick.
            OnAccept();
            // Without an element, the element pick comes first and the current tier or path mode
            // is queued behind it. In tiers or path mode the button picks that input again. In a
            // plain list mode it switches into tiers mode, matching the "Place on tiers" text
            // UpdateBar gives it there.
            if (!HasElement) { PickSource = true; PickTiers = tiersMode; PickPath = pathMode; }
            else if (tiersMode) { PickTiers = true; }
            else if (pathMode) { PickPath = true; }
            else { tiersMode = true; PickTiers = true; }
            DialogResult = DialogResult.Yes;
            Close();
        }
        private void BarAlt()
        {
            OnAccept();
            // In a plain mode with an element, the second action starts path mode. In tiers or
            // path mode it is the "Pick element(s)" action, so it asks for a new element.
            if (HasElement && !tiersMode && !pathMode) { pathMode = true; PickPath = true; }
            else PickSource = true;
            DialogResult = DialogResult.Yes;
            Close();
        }
        private void UpdateBar()
        {
            // tiers being null means never picked. An empty list means picked but nothing usable
            // came back. The two are told apart below.
            bool have = tiers != null && tiers.Count > 0;
            // A path needs at least two points to have a length.
            bool havePath = path != null && path.Count > 1;
            // Without an element, only the first action is offered and the text explains the
            // two-stage pick for the current mode.
            if (!HasElement)
            {
                if (tiersMode) SelectBarNow("1  Pick the element (the chair / seat)   ›   2  then the stairs (tiers)", null, "First click the element to copy, then the stepped floors / tiers in the model, then Finish", false);
                else if (pathMode) SelectBarNow("1  Pick the element   ›   2  then the path you drew", null, "First click the element to copy, then the line / spline / rectangle you drew, then Finish", false);
                else SelectBarNow("Pick the element to array", null, "Click the element to copy in the model", false);
                ShowSelectBar(true);
                return;
            }
            if (pathMode)
            {
                // The last argument is true only once a path exists, with its length shown to two
                // decimals, for example "✓ path 12.50 m picked".
                SelectBarNow(havePath ? "Pick the path again" : "Pick the path you drew  (line / spline / rectangle)", "Pick element(s)",
                    !havePath ? ("✓  Element: " + elementName + "   ·   now click the line / spline / rectangle you drew, then Finish")
                              : ("✓  Element: " + elementName + "   ·   ✓  path " + ArrayModel.PathLength(path).ToString("0.00") + " m picked"),
                    havePath);
                ShowSelectBar(true);
                return;
            }
            if(!tiersMode)
            {
                // In plain modes the bar offers the two alternative modes as its actions.
                SelectBarNow("Place on tiers you modelled in Revit", "Array along a path you drew", "Optional: put " + elementName + " on stepped floors / generic-model tiers, or make it follow a line / spline you drew", false);
                ShowSelectBar(true);
                return;
            }
            // True only after a pick that produced no flat steps. A null list, never picked, does
            // not count.
            bool none = tiers != null && tiers.Count == 0;
            SelectBarNow(have ? "2  Pick the stairs (tiers) again" : "2  Pick the stairs (tiers) in the model", "1  Pick element(s)",
                none ? "No flat steps were found in what you picked: pick the stepped floors / generic models that make the tiers"
                     : "✓  Element: " + elementName + (have ? ("   ·   ✓  " + tiers.Count + " steps picked") : "   ·   now click the stepped floors / generic models, then Finish"), have);
            // Besides the bar text, the empty pick is also flagged through SelectMissing.
            if (none) SelectMissing(Loc.T("No flat steps were found in what you picked: pick the stepped floors / generic models that make the tiers"));
            ShowSelectBar(true);
        }

        public void SetPath(List<double[]> poly, string name)
        {
            // Stores the path and enters path mode. PickPath is cleared so the same request is not
            // made again. tiersMode is not touched here, and Read tests it first.
            path = poly; pathName = name ?? "the path"; pathMode = true; PickPath = false; UpdateBar(); Changed();
        }

        public void SetTiers(List<TierFace> t, int elements)
        {
            // Stored before UpdateBar runs, so the bar can count the steps.
            tiers = t;
            UpdateBar();
            // A null or empty result shows a red warning in the tier section. Otherwise a green
            // summary is shown.
            if (t == null || t.Count == 0)
            {
                lblTiers.Text = "No flat steps were found in what you picked. Pick the stepped floors / generic models that make the tiers.";
                lblTiers.ForeColor = Color.FromArgb(190, 60, 40);
            }
            else
            {
                List<double> levels = TierSeating.Levels(t);
                // The lower bound is printed as a fixed +0.00, and the upper one is the last entry
                // of TierSeating.Levels. Example: 1 element, 3 steps, last level 1.2 gives "1
                // element · 3 steps from +0.00 to +1.20 m. Pick again to change."
                lblTiers.Text = elements + (elements == 1 ? " element" : " elements") + " · " + t.Count + " steps from +" + 0.ToString("0.00") + " to +" + levels[levels.Count - 1].ToString("0.00") + " m. Pick again to change.";
                lblTiers.ForeColor = Color.FromArgb(40, 120, 96);
            }
            // Clears the pending request and sets tiers mode, even when nothing usable was found,
            // so the dialog stays on the tier workflow.
            PickTiers = false;
            tiersMode = true;
            Changed();
        }

        private void LoadP(ArrayParameters p)
        {
            bool was = Loading; Loading = true;
            // OnTiers and AlongPath never come from the list, so they become the two flags.
            tiersMode = p.Mode == ArrayMode.OnTiers;
            pathMode = p.Mode == ArrayMode.AlongPath;
            chkPathCount.Checked = p.PathByCount;
            chkPathTangent.Checked = p.PathTangent;
            Set(nGroupGap, p.GroupGap);
            // The enum value is used as the list index, so the order of ModeNames must follow the
            // ArrayMode numbering. The index is clamped to the last item. In tiers or path mode
            // the list just shows item 0.
            cMode.SelectedIndex = !tiersMode && !pathMode ? Math.Min(cMode.Items.Count - 1, (int)p.Mode) : 0;
            cScale.SelectedIndex = (int)p.Scale; cMeasure.SelectedIndex = p.ClearGap ? 1 : 0;
            Set(nX, p.CountX); Set(nY, p.CountY); Set(nZ, p.CountZ);
            Set(nSX, p.SpacingX); Set(nSY, p.SpacingY); Set(nSZ, p.SpacingZ);
            Set(nR, p.Radius); Set(nAng, p.TotalAngle); chkFace.Checked = p.FaceCentre;
            Set(nAmp, p.WaveAmplitude); Set(nLen, p.WaveLength);
            Set(nOX, p.OffsetX); Set(nOY, p.OffsetY); Set(nOZ, p.OffsetZ);
            Set(nStep, p.RotateStep); Set(nRandR, p.RandomRotation); Set(nRandO, p.RandomOffset);
            // Fractions are shown as percent: a ScaleMin of 0.8 appears as 80.
            Set(nMin, p.ScaleMin * 100.0); Set(nMax, p.ScaleMax * 100.0); Set(nSeed, p.Seed);
            chkDirect.Checked = p.DirectShape;
            // A missing name, or the placeholder itself, selects the placeholder at index 0.
            int ix = cParam.Items.IndexOf(p.ScaleParam ?? ""); cParam.SelectedIndex = ix > 0 ? ix : 0;
            cFacing.SelectedIndex = Math.Max(0, Math.Min(4, p.Facing));
            // Sides is stored from 1 and shown from 0, clamped to the four entries. For example,
            // Sides 5 becomes index 3 and Sides 0 becomes index 0.
            cSides.SelectedIndex = Math.Max(0, Math.Min(3, p.Sides - 1));
            Set(nStageL, p.StageLength); Set(nStageW, p.StageWidth);
            Set(nPolySides, p.PolySides);
            Set(nAisles, p.Aisles); Set(nAisleW, p.AisleWidth); chkStagger.Checked = p.StaggerRows;
            Set(nRowsStep, p.RowsPerStep); rowHeights = p.RowHeights ?? "";
            Set(nBackGap, p.TierBackGap); Set(nEndMargin, p.TierEndMargin); chkFlip.Checked = p.TierFlip;
            // Set to the loaded mode so the next OnChanged does not take loading as a switch into
            // a tiered or contour mode and overwrite the loaded values with defaults.
            lastMode = p.Mode;
            Loading = was; Changed();
        }

        private ArrayParameters Read()
        {
            // Always builds a new object, so callers can change the result freely. The same
            // precedence as OnChanged applies: tiersMode, then pathMode, then the list.
            return new ArrayParameters
            {
                Mode = (ArrayMode)(tiersMode ? (int)ArrayMode.OnTiers : pathMode ? (int)ArrayMode.AlongPath : Math.Max(0, cMode.SelectedIndex)),
                CountX = (int)nX.Value, CountY = (int)nY.Value, CountZ = (int)nZ.Value,
                PathByCount = chkPathCount.Checked, PathTangent = chkPathTangent.Checked, GroupGap = (double)nGroupGap.Value,
                SpacingX = (double)nSX.Value, SpacingY = (double)nSY.Value, SpacingZ = (double)nSZ.Value,
                Radius = (double)nR.Value, TotalAngle = (double)nAng.Value, FaceCentre = chkFace.Checked,
                WaveAmplitude = (double)nAmp.Value, WaveLength = (double)nLen.Value,
                RotateStep = (double)nStep.Value, RandomRotation = (double)nRandR.Value, RandomOffset = (double)nRandO.Value,
                Scale = (ScaleMode)Math.Max(0, cScale.SelectedIndex), ScaleParam = cParam.SelectedIndex > 0 ? (string)cParam.SelectedItem : "",
                ScaleMin = (double)nMin.Value / 100.0, ScaleMax = (double)nMax.Value / 100.0, Seed = (int)nSeed.Value,
                SkipFirst = true, DirectShape = chkDirect.Checked, ClearGap = cMeasure.SelectedIndex == 1,
                OffsetX = (double)nOX.Value, OffsetY = (double)nOY.Value, OffsetZ = (double)nOZ.Value,
                Facing = Math.Max(0, cFacing.SelectedIndex), Sides = Math.Max(0, cSides.SelectedIndex) + 1,
                StageLength = (double)nStageL.Value, StageWidth = (double)nStageW.Value, PolySides = (int)nPolySides.Value,
                Aisles = (int)nAisles.Value,
                AisleWidth = (double)nAisleW.Value, StaggerRows = chkStagger.Checked, RowsPerStep = (int)nRowsStep.Value, RowHeights = rowHeights,
                TierBackGap = (double)nBackGap.Value, TierEndMargin = (double)nEndMargin.Value, TierFlip = chkFlip.Checked,
                SeatType = cSeat.SelectedIndex > 0 ? (string)cSeat.SelectedItem : ""
            };
        }

        /// <summary>
        /// Seat footprints cached by seat type name, so the SeatShape callback runs once per type.
        /// </summary>
        private readonly Dictionary<string, Footprint> shapes = new Dictionary<string, Footprint>();
        private Footprint SeatFootprint(ArrayParameters p)
        {
            // With no seat type chosen, the picked element's footprint is the seat.
            if (string.IsNullOrEmpty(p.SeatType)) return fp;
            Footprint f;
            if (shapes.TryGetValue(p.SeatType, out f)) return f;
            // A missing callback, or one that throws or returns null, falls back to a 0.55 × 0.55
            // × 0.85 box. The fallback is cached too, so a failing type is not asked again.
            try { f = SeatShape != null ? SeatShape(p.SeatType) : null; } catch { f = null; }
            if (f == null) f = Footprint.Box(0.55, 0.55, 0.85);
            shapes[p.SeatType] = f;
            return f;
        }

        /// <summary>
        /// Set from outside. It maps a seat type name to its footprint and may be left null.
        /// </summary>
        public Func<string, Footprint> SeatShape;

        /// <summary>
        /// Precondition: tiers holds at least one step, since tiers[0] is read. Callers check this
        /// first. Returns the seats from TierSeating.Seats and fills a section description for the
        /// preview and the grid.
        /// </summary>
        private List<TierSeat> ModelSeats(ArrayParameters p, out string note, out PlanPreview.Section sec)
        {
            Footprint f = SeatFootprint(p);
            double[] seatspan;
            List<TierSeat> seats = TierSeating.Seats(tiers, p, f, out note, out seatspan);
            sec = new PlanPreview.Section();
            double fl = ArrayModel.FrontLocal(p, f);
            double sf, sb; f.Along(fl, out sf, out sb);
            // Seat depth is the seat's extent in front of plus behind its centre along the local
            // front direction.
            double d = sf + sb;
            double back = Math.Max(0, Math.Min(0.3, p.TierBackGap));
            sec.Seat = f.Profile(fl);
            // Offset of the seat's middle from its reference point. Example: 0.3 in front and 0.2
            // behind gives 0.05.
            sec.SeatCentre = (sf - sb) / 2.0;
            sec.SeatDepth = d;
            int rpl = Math.Max(1, p.RowsPerStep);
            double acc = 0;
            // Row heights are measured from the first tier, so that step counts as level 0.
            double zBase = tiers[0].Z;
            for (int i = 0; i < tiers.Count; i++)
            {
                // When TierSeating gives no seat span for a step, the depth is the larger of
                // seat-plus-back-gap and SpacingY, times rows per step. Example: seat 0.5, gap
                // 0.05, SpacingY 0.9 and 2 rows per step give 1.8.
                double depth = seatspan[i] > 0 ? seatspan[i] : Math.Max(d + back, p.SpacingY) * rpl;
                bool capped;
                List<double[]> prof = TierSeating.RowCentres(depth, rpl, d, back, out capped);
                for (int k = 0; k < rpl; k++)
                {
                    // The overrides are asked for one more row than already built, and the entry
                    // at the current row index is used. A NaN entry means no override.
                    double[] cap = ArrayModel.RowOverrides(p, sec.Rows.Count + 1);
                    // An override replaces the step height, and OffsetZ is added either way. This
                    // is why OnRowEdited subtracts OffsetZ before storing a typed height.
                    double rz = (double.IsNaN(cap[sec.Rows.Count]) ? tiers[i].Z - zBase : cap[sec.Rows.Count]) + p.OffsetZ;
                    // Each entry holds positions along the section (offset by acc, the depth of
                    // the steps before), then the height, then the seat position. If RowCentres
                    // gives fewer rows than asked, the extra rows are collapsed onto the step's
                    // far edge.
                    if (k < prof.Count) sec.Rows.Add(new double[] { acc + prof[k][0], acc + prof[k][1], rz, acc + prof[k][2] });
                    else sec.Rows.Add(new double[] { acc + depth, acc + depth, rz, acc + depth });
                }
                // acc carries the running depth, so each step's rows follow on from the previous
                // step's.
                acc += depth;
            }
            double cx = 0, cy = 0; int n = 0;
            // Averages the positions of the front-row seats.
            foreach (TierSeat s in seats) if (s.Row == 0) { cx += s.CX; cy += s.CY; n++; }
            if (n > 0)
            {
                cx /= n; cy /= n;
                TierSeat first = null; double best = double.MaxValue;
                // Picks the front-row seat nearest that average as the cut line for the section
                // view.
                foreach (TierSeat s in seats) if (s.Row == 0)
                {
                    double dd = (s.CX - cx) * (s.CX - cx) + (s.CY - cy) * (s.CY - cy);
                    if (dd < best) { best = dd; first = s; }
                }
                // The axis starts at that seat and points opposite its Face angle, set from -cos
                // and -sin of it.
                sec.Axis = new double[] { first.CX, first.CY, -Math.Cos(first.Face), -Math.Sin(first.Face) };
            }
            return seats;
        }

        private void OnRowEdited(object sender, DataGridViewCellEventArgs e)
        {
            // Only the height column is editable, and edits made while FillGrid is writing are
            // ignored.
            if (gridBusy || e.RowIndex < 0 || e.ColumnIndex != 1) return;
            ArrayParameters p = Read();
            object val = grid.Rows[e.RowIndex].Cells[1].Value;
            // Accepts a decimal comma: "1,25" becomes "1.25" and is parsed with the invariant
            // culture. An empty cell removes the override.
            string t = val == null ? "" : val.ToString().Trim().Replace(',', '.');
            double v;
            if (p.Mode == ArrayMode.OnTiers)
            {
                if (tiers == null || tiers.Count == 0) return;
                int rpl = Math.Max(1, p.RowsPerStep);
                // Finds the step the row stands on. Example: with 2 rows per step, row 5 is on
                // step 2, clamped to the last step.
                int stepI = Math.Min(tiers.Count - 1, e.RowIndex / rpl);
                double levelNow = tiers[stepI].Z - tiers[0].Z;
                double[] o = ArrayModel.RowOverrides(p, e.RowIndex + 1);
                if (t.Length == 0) o[e.RowIndex] = double.NaN;
                else if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    o[e.RowIndex] = Math.Abs(v - p.OffsetZ - levelNow) < 0.0001 ? double.NaN : Math.Max(-50, Math.Min(200, v - p.OffsetZ));
                rowHeights = ArrayModel.JoinOverrides(o);
                selRow = e.RowIndex;
                // Deferred with BeginInvoke. FillGrid does nothing while a cell is still in edit
                // mode, so the refresh has to run after the edit has finished.
                BeginInvoke((Action)delegate { Changed(); });
                return;
            }
            // In generated tiered modes there is one grid row per CountY row. An edit past that
            // count is ignored.
            int rows = Math.Max(1, p.CountY);
            double[] r = ArrayModel.RowOverrides(p, rows);
            if (e.RowIndex >= rows) return;
            if (t.Length == 0) r[e.RowIndex] = double.NaN;
            else if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                r[e.RowIndex] = Math.Abs(v - ArrayModel.AutoRowLevel(p, e.RowIndex)) < 0.0001 ? double.NaN : Math.Max(-50, Math.Min(200, v));
            // The front row can never be overridden, matching its read-only cell in FillGrid.
            if (e.RowIndex == 0) r[0] = double.NaN;
            rowHeights = ArrayModel.JoinOverrides(r);
            selRow = e.RowIndex;
            BeginInvoke((Action)delegate { Changed(); });
        }

        private void FillGrid(ArrayParameters p)
        {
            // Rewriting cells during an edit would throw away the user's typing, so the grid is
            // left alone until the edit ends.
            if (grid.IsCurrentCellInEditMode) return;
            gridBusy = true;
            try
            {
                List<string[]> rows = new List<string[]>();
                List<bool> manual = new List<bool>();
                bool tierMode = p.Mode == ArrayMode.OnTiers;
                if (tierMode)
                {
                    if (tiers != null && tiers.Count > 0)
                    {
                        string note;
                        PlanPreview.Section sec;
                        List<TierSeat> seats = ModelSeats(p, out note, out sec);
                        int rpl = Math.Max(1, p.RowsPerStep);
                        // Counts seats per row from the seats' Row numbers. Seats with a row
                        // outside the section's range are skipped.
                        int[] perRow = new int[sec.Rows.Count];
                        foreach (TierSeat s in seats) if (s.Row >= 0 && s.Row < perRow.Length) perRow[s.Row]++;
                        double[] o2 = ArrayModel.RowOverrides(p, sec.Rows.Count);
                        for (int i = 0; i < sec.Rows.Count; i++)
                        {
                            int stepI = i / rpl;
                            // Rise from the row in the same position on the step below. Rows on
                            // the first step get 0.
                            double up = i >= rpl ? sec.Rows[i][2] - sec.Rows[i - rpl][2] : 0;
                            bool man = !double.IsNaN(o2[i]);
                            rows.Add(new string[] { "R" + (i + 1),
                                sec.Rows[i][2].ToString("0.00"),
                                perRow[i] + " seats  ·  " + (man ? "your height" : "on step " + (stepI + 1)) + (i % rpl > 0 ? "" : stepI == 0 ? " (lowest)" : "  ▲ +" + up.ToString("0.00"))
                            });
                            manual.Add(man);
                        }
                    }
                }
                else
                {
                    // Generated tiered modes take their row levels and seat counts from
                    // ArrayModel. The description compares each level with the row before it.
                    double[] lv = ArrayModel.RowLevels(p);
                    double[] o = ArrayModel.RowOverrides(p, lv.Length);
                    int[] perRow = ArrayModel.TierLayoutOf(p, fp).PerRow;
                    for (int i = 0; i < lv.Length; i++)
                    {
                        bool man = !double.IsNaN(o[i]);
                        // An override shows its signed difference from the row before. A level
                        // equal to the one before, within 1e-6, is "same step as" that row.
                        // Otherwise it shows the rise, such as "▲ rises +0.40".
                        string what = i == 0 ? "front row" : man ? ("your height  ·  " + (lv[i] - lv[i - 1] >= 0 ? "+" : "") + (lv[i] - lv[i - 1]).ToString("0.00"))
                                      : Math.Abs(lv[i] - lv[i - 1]) < 1e-6 ? "same step as R" + i : ("▲ rises +" + (lv[i] - lv[i - 1]).ToString("0.00"));
                        rows.Add(new string[] { "R" + (i + 1), lv[i].ToString("0.00"), (i < perRow.Length ? perRow[i] + " seats  ·  " : "") + what });
                        manual.Add(man);
                    }
                }
                grid.Columns[1].ReadOnly = false;
                while (grid.Rows.Count > rows.Count) grid.Rows.RemoveAt(grid.Rows.Count - 1);
                while (grid.Rows.Count < rows.Count) grid.Rows.Add();
                for (int i = 0; i < rows.Count; i++)
                {
                    DataGridViewRow row = grid.Rows[i];
                    // Writes a cell only when its text changed, which keeps needless cell updates
                    // down.
                    for (int k = 0; k < 3; k++) if (!object.Equals(row.Cells[k].Value, rows[i][k])) row.Cells[k].Value = rows[i][k];
                    row.Cells[1].Style.Font = manual[i] ? new Font("Segoe UI Semibold", 8.5F) : null;
                    // Override heights are shown bold in teal. The fixed front row in generated
                    // modes is dimmed.
                    row.Cells[1].Style.ForeColor = manual[i] ? Color.FromArgb(28, 120, 108) : i == 0 && !tierMode ? Muted : Ink;
                    // Only the front row of a generated layout is locked. Modelled tiers allow
                    // every row to be edited.
                    row.Cells[1].ReadOnly = !tierMode && i == 0;
                    // Descriptions with a rise marker are shown in amber, and the others are
                    // muted.
                    row.Cells[2].Style.ForeColor = manual[i] ? Color.FromArgb(28, 120, 108) : rows[i][2].Contains("▲") ? Color.FromArgb(176, 120, 40) : Muted;
                }
                // Fits up to 10 rows of 22 px plus 30 px for the header, with a 70 px floor. For
                // example, 3 rows give 96 and 20 rows give 250.
                grid.Height = Math.Max(70, Math.Min(10, rows.Count) * 22 + 30);
                // Drops a selection that no longer exists after the row count fell.
                if (selRow >= rows.Count) selRow = -1;
                if (selRow >= 0 && grid.Rows.Count > selRow) { grid.ClearSelection(); grid.Rows[selRow].Selected = true; }
                else grid.ClearSelection();
            }
            finally { gridBusy = false; }
        }

        protected override void OnChanged()
        {
            // The same mode rule as Read: tiersMode, then pathMode, then the list, with -1 treated
            // as 0.
            ArrayMode mode = (ArrayMode)(tiersMode ? (int)ArrayMode.OnTiers : pathMode ? (int)ArrayMode.AlongPath : Math.Max(0, cMode.SelectedIndex));
            // was and wasPath are copies of the two flags. The visibility code below branches on
            // them.
            bool was = tiersMode;
            bool wasPath = pathMode;
            bool tiered = ArrayModel.IsTiered(mode);
            // For groups, the combined footprint is rebuilt on every refresh so a changed group
            // gap shows at once. If arranging throws, the previous fp and mark are kept.
            if (ElementCount > 1 && groupMembers != null)
            {
                try
                {
                    Footprint gf; List<double[]> ginh;
                    ArrayModel.GroupArrange(groupMembers, groupTurns, (double)nGroupGap.Value, out gf, out ginh);
                    fp = gf; mark = Math.Max(0.2, Math.Max(fp.Width, fp.Depth));
                }
                catch { }
            }
            if (secGroup != null) secGroup.Visible = ElementCount > 1;
            // Entering a tiered layout from a plain mode resets the counts, spacings and tier
            // settings to seating defaults. The initial -1 value and modelled-tier mode are
            // excluded. Seat spacing is the footprint width plus 0.05, rounded, at least 0.5: a
            // width of 0.52 gives 0.57. In clear-gap mode it is a 0.05 gap.
            if ((tiered || was) && !ArrayModel.IsTiered(lastMode) && lastMode != ArrayMode.OnTiers && lastMode != (ArrayMode)(-1))
            {
                // Loading is held while the defaults are written, so the handlers that check it do
                // not fire for each one. The old value is then put back.
                bool wasLoading = Loading; Loading = true;
                Set(nY, 8); Set(nSX, cMeasure.SelectedIndex == 1 ? 0.05 : Math.Max(0.5, Math.Round(fp.Width + 0.05, 2))); Set(nSY, cMeasure.SelectedIndex == 1 ? 0.4 : 0.9); Set(nSZ, 0.4);
                Set(nR, 6); Set(nAng, 180); Set(nAisles, 2); Set(nAisleW, 1.2); Set(nStageL, 12); Set(nStageW, 8);
                chkStagger.Checked = true; Set(nRowsStep, 1);
                Set(nBackGap, 0.05); Set(nEndMargin, 0.3);
                Loading = wasLoading;
            }
            // A switch into a contour-based mode also sets the arena size for that shape. The
            // three arena shapes also get 8 aisles.
            if (tiered && mode != lastMode && ArrayModel.IsContour(mode))
            {
                bool wasLoading = Loading; Loading = true;
                switch (mode)
                {
                    case ArrayMode.RoundArena: Set(nR, 10); break;
                    case ArrayMode.Colosseum: Set(nStageL, 40); Set(nStageW, 26); break;
                    case ArrayMode.PolygonArena: Set(nStageL, 24); Set(nPolySides, 8); break;
                    case ArrayMode.Horseshoe: Set(nStageL, 16); Set(nStageW, 12); break;
                    case ArrayMode.CornerStand: Set(nStageL, 24); Set(nStageW, 16); break;
                    case ArrayMode.Organic: Set(nStageL, 36); Set(nStageW, 10); Set(nAmp, 1.2); Set(nLen, 24); break;
                }
                if (mode == ArrayMode.RoundArena || mode == ArrayMode.Colosseum || mode == ArrayMode.PolygonArena) Set(nAisles, 8);
                Loading = wasLoading;
            }
            // Updated only after both reset checks, which compare against the previous mode.
            lastMode = mode;
            bool radial = mode == ArrayMode.Radial || mode == ArrayMode.Spiral;
            bool clear = cMeasure.SelectedIndex == 1;

            secModel.Visible = was;
            secPath.Visible = wasPath;
            UpdateBar();
            secRows.Visible = tiered || was;
            secPos.Visible = !was;
            // Scaling is hidden for modelled tiers, for paths and for groups of several elements.
            secScale.Visible = !was && !wasPath && !(ElementCount > 1);

            Vis(nStep, !was);
            bool sized = cScale.SelectedIndex > 0;
            // The size parameter list is offered only when true scale is off, since true scale
            // turns the copies into direct shapes.
            Vis(chkDirect, sized); Vis(cParam, sized && !chkDirect.Checked);
            Vis(nMin, sized); Vis(nMax, sized);

            // Modelled-tier mode: most count and shape controls are hidden and the spacing,
            // facing, aisle and height controls are relabelled for seats on real steps. This
            // branch ends here.
            if (was)
            {
                Vis(nX, false); Vis(nY, false); Vis(nZ, false); Vis(nSZ, false);
                Vis(nR, false); Vis(nAng, false); Vis(chkFace, false); Vis(nAmp, false); Vis(nLen, false);
                Vis(nSX, true); Vis(nSY, false);
                Vis(cFacing, true); Vis(nBackGap, true); Vis(cSides, false);
                Vis(nStageL, false); Vis(nStageW, false);
                Vis(nAisles, true); Vis(nAisleW, true); Vis(chkStagger, true);
                Labels[nSX].Text = clear ? "Gap between seats (m)" : "Seat spacing along the row (m)";
                Labels[nSY].Text = "Row depth (m)";
                Labels[cFacing].Text = "The seat's front looks";
                Labels[nAisles].Text = "Aisles along each run";
                Labels[nRowsStep].Text = "Rows on each step";
                lblRowsHelp.Text = "Each row sits on the top of its step. Type a height (m above the lowest step) to set a row yourself; empty it to go back to the step.";
                Vis(btnEven, true);
                // The reset button is enabled only while there are overrides to clear.
                btnEven.Enabled = !string.IsNullOrEmpty(rowHeights);
                secPos.Visible = true;
                Vis(nOX, false); Vis(nOY, false); Vis(nOZ, true);
                Labels[nOZ].Text = "Raise all the seats (m)";
                // FillGrid is given a fresh Read(), so it sees the labels and values just set.
                FillGrid(Read());
                return;
            }

            // Path mode shows either a copy count or a spacing, as chkPathCount decides, plus the
            // three offsets.
            if (wasPath)
            {
                Vis(nY, false); Vis(nZ, false); Vis(nSY, false); Vis(nSZ, false);
                Vis(nR, false); Vis(nAng, false); Vis(chkFace, false); Vis(nAmp, false); Vis(nLen, false);
                Vis(cFacing, false); Vis(nBackGap, false); Vis(cSides, false);
                Vis(nStageL, false); Vis(nStageW, false); Vis(nPolySides, false);
                Vis(nAisles, false); Vis(nAisleW, false); Vis(chkStagger, false);
                bool byCount = chkPathCount.Checked;
                Vis(nX, byCount); Labels[nX].Text = "Number of copies";
                Vis(nSX, !byCount); Labels[nSX].Text = "Spacing along the path (m)";
                Vis(nOX, true); Vis(nOY, true); Vis(nOZ, true);
                Labels[nOZ].Text = "Raise all copies (m)";
                return;
            }

            Labels[cFacing].Text = "The original element faces";
            Vis(nOX, true); Vis(nOY, true);
            Labels[nOZ].Text = "Offset Z / elevation (m)";
            Vis(nY, mode == ArrayMode.Grid || mode == ArrayMode.Grid3D);
            Vis(nSY, mode == ArrayMode.Grid || mode == ArrayMode.Grid3D);
            Vis(nZ, mode == ArrayMode.Grid3D);
            Vis(nSZ, mode == ArrayMode.Grid3D || mode == ArrayMode.Spiral);
            // In radial modes with centre-to-centre spacing the radius is entered directly. With a
            // clear gap the gap is entered instead, and the radius is derived from it and reported
            // in the info line.
            Vis(nSX, !radial || clear);
            Vis(nR, radial && !clear); Vis(nAng, radial); Vis(chkFace, radial);
            Vis(nAmp, mode == ArrayMode.Wave); Vis(nLen, mode == ArrayMode.Wave);
            Vis(cFacing, tiered); Vis(nBackGap, tiered);
            Vis(cSides, mode == ArrayMode.TieredHall);
            // Shapes with a stage or arena size. RoundArena uses the radius box instead, and
            // PolygonArena uses one size plus a side count.
            bool contour = mode == ArrayMode.TieredHall || mode == ArrayMode.Stadium
                           || (ArrayModel.IsContour(mode) && mode != ArrayMode.RoundArena);
            Vis(nStageL, contour); Vis(nStageW, contour && mode != ArrayMode.PolygonArena);
            Vis(nPolySides, mode == ArrayMode.PolygonArena);
            if (contour)
            {
                Labels[nStageL].Text = mode == ArrayMode.Organic ? "Length of the rows (m)"
                    : mode == ArrayMode.CornerStand ? "Pitch length (m)"
                    : mode == ArrayMode.Horseshoe ? "Horseshoe depth (m)"
                    : mode == ArrayMode.PolygonArena ? "Arena size, corner to corner (m)"
                    : mode == ArrayMode.Colosseum ? "Arena length (m)" : "Stage / floor length (m)";
                Labels[nStageW].Text = mode == ArrayMode.Organic ? "Distance to the stage (m)"
                    : mode == ArrayMode.CornerStand ? "Pitch width (m)"
                    : mode == ArrayMode.Horseshoe ? "Horseshoe width (m)"
                    : mode == ArrayMode.Colosseum ? "Arena width (m)" : "Stage / floor width (m)";
            }
            Vis(nAisles, tiered); Vis(nAisleW, tiered); Vis(chkStagger, tiered);

            if (tiered)
            {
                Vis(nX, false); Vis(nY, true); Vis(nSX, true); Vis(nSY, true); Vis(nSZ, true); Vis(nZ, false);
                Vis(nR, mode == ArrayMode.Amphitheater || mode == ArrayMode.RoundArena);
                Vis(nAng, mode == ArrayMode.Amphitheater); Vis(chkFace, false);
                Vis(nAmp, mode == ArrayMode.Organic); Vis(nLen, mode == ArrayMode.Organic);
                Labels[nY].Text = "Rows";
                Labels[nSX].Text = clear ? "Gap between seats (m)" : "Seat spacing along the row (m)";
                Labels[nSY].Text = clear ? "Gap between rows (m)" : "Row depth (m)";
                Labels[nSZ].Text = "Step height (m)";
                Labels[nR].Text = mode == ArrayMode.RoundArena ? "Arena radius (m)" : "Front row radius (m)";
                Labels[nAng].Text = "Sweep of the rows (°)";
                Labels[nAisles].Text = "Aisles across the rows";
                Labels[nRowsStep].Text = "Rows on each step";
                // Help text follows rows per step, for example "The floor rises after every 2
                // rows."
                int rps = (int)nRowsStep.Value;
                lblRowsHelp.Text = (rps == 1 ? "Every row is one step higher." : "The floor rises after every " + rps + " rows.")
                                   + " Click a row to see it; type a height to make it higher or lower.";
                Vis(btnEven, true);
                btnEven.Enabled = !string.IsNullOrEmpty(rowHeights);
                FillGrid(Read());
            }
            else
            {
                Vis(nX, true);
                Labels[nR].Text = "Radius (m)"; Labels[nAng].Text = "Total angle (°)"; Labels[nY].Text = "Count Y";
                Labels[nX].Text = radial ? "Number of copies" : mode == ArrayMode.Linear || mode == ArrayMode.Wave ? "Count" : "Count X";
                Labels[nSX].Text = !clear ? "Spacing X (m)" : radial ? "Gap between copies (m)" : "Gap X - edge to edge (m)";
                Labels[nSY].Text = clear ? "Gap Y - edge to edge (m)" : "Spacing Y (m)";
                Labels[nSZ].Text = clear ? "Gap Z - between levels (m)" : "Spacing Z / rise (m)";
            }
        }

        public void SetGroup(List<Footprint> members, List<double> turns)
        {
            // Stores the members and turns. The combined footprint is built in OnChanged, not
            // here.
            groupMembers = members; groupTurns = turns; Changed();
        }

        public void SetElement(Footprint f, string name, List<string> sizeParams, int count)
        {
            // Counts below 1 are treated as a single element.
            ElementCount = Math.Max(1, count);
            SetElement(f, name, sizeParams);
        }

        public void SetElement(Footprint f, string name, List<string> sizeParams)
        {
            // Same fallbacks as the constructor: a 1 m box and a generic name.
            fp = f ?? Footprint.Box(1, 1, 1);
            elementName = name ?? "the element";
            mark = Math.Max(0.2, Math.Max(fp.Width, fp.Depth));
            HasElement = true;
            btnSrc.Text = "Element: " + elementName + "   ·   pick another...";
            UpdateBar();
            SetSubtitle("Copies of " + elementName + " · real size, gaps, rotation, scaling and randomness");
            // Item 0 of the seat list is renamed after the new element. The size parameter list is
            // rebuilt from the new element's parameters, keeping the chosen name if it still
            // exists, else the placeholder. Failures are ignored so the element is still taken.
            try
            {
                if (cSeat.Items.Count > 0) cSeat.Items[0] = "The element you picked (" + elementName + ")";
                object cur = cParam.SelectedItem;
                cParam.Items.Clear();
                cParam.Items.Add("(choose a size parameter)");
                if (sizeParams != null) foreach (string pp in sizeParams) cParam.Items.Add(pp);
                int ix = cur != null ? cParam.Items.IndexOf(cur) : -1;
                cParam.SelectedIndex = Math.Max(0, ix);
            }
            catch { }
            Changed();
        }

        /// <summary>
        /// Without an element, the dialog closes with Yes to pick one. Tier and path picks are
        /// queued only when none exist yet.
        /// </summary>
        protected override bool OnGo()
        {
            if (!HasElement)
            {
                OnAccept();
                PickSource = true;
                PickTiers = tiersMode && (tiers == null || tiers.Count == 0);
                PickPath = pathMode && (path == null || path.Count < 2);
                DialogResult = DialogResult.Yes; Close(); return false;
            }
            // With an element present, creation stops with a message when the current mode's input
            // is missing. Tiers need at least one step, and a path needs at least two points.
            if (tiersMode && (tiers == null || tiers.Count == 0))
            { System.Windows.Forms.MessageBox.Show(this, "Pick the tiers in the model first (the button at the top).", "Pelvatra"); return false; }
            if (pathMode && (path == null || path.Count < 2))
            { System.Windows.Forms.MessageBox.Show(this, "Pick the path you drew first (the button at the top).", "Pelvatra"); return false; }
            return true;
        }

        protected override void OnAccept()
        {
            Result = Read();
        }

        /// <summary>
        /// rowHeights has no control of its own, so it is handed over as this extra state string
        /// and read back by RestoreExtra.
        /// </summary>
        protected override string ExtraState() { return rowHeights ?? ""; }

        protected override void RestoreExtra(string state) { rowHeights = state ?? ""; }

        protected override void Draw(Graphics g, int w, int h)
        {
            ArrayParameters p = Read();
            // Modelled tiers and paths have their own drawing. Every other mode goes through
            // ArrayModel.
            if (p.Mode == ArrayMode.OnTiers) { DrawModelTiers(g, w, h, p); return; }
            if (p.Mode == ArrayMode.AlongPath) { DrawAlongPath(g, w, h, p); return; }
            List<Placement> pl = ArrayModel.Array(p, fp);
            // When the layout has an offset, the original is drawn as a ghost instead of as the
            // first copy.
            bool ghost = ArrayModel.HasOffset(p);
            bool tiered = ArrayModel.IsTiered(p.Mode);
            TierLayout layout = null;
            if (tiered)
            {
                // Tiered modes replace the plain placements with the tier layout's seats.
                layout = ArrayModel.TierLayoutOf(p, fp);
                pl = layout.Seats;
                int n = layout.Levels.Length;
                bool[] stepBefore = new bool[layout.Edges.Count];
                // Marks rows whose level differs from the row before by more than 1e-4, so the
                // preview can draw a step there. The loop is bounded by both the level count and
                // the edge count.
                for (int k = 1; k < n && k < stepBefore.Length; k++) stepBefore[k] = Math.Abs(layout.Levels[k] - layout.Levels[k - 1]) > 1e-4;
                PlanPreview.Section sec = new PlanPreview.Section();
                sec.Seat = fp.Profile(layout.FrontLocal);
                sec.SeatCentre = (layout.SeatFront - layout.SeatBack) / 2.0;
                sec.SeatDepth = layout.SeatDepth;
                // Generated rows have a uniform depth: row i spans i × Depth to (i + 1) × Depth,
                // with the seat at SeatPos inside it and the height measured from the first row.
                for (int i = 0; i < n; i++) sec.Rows.Add(new double[] { i * layout.Depth, (i + 1) * layout.Depth, layout.Levels[i] - layout.Levels[0], i * layout.Depth + layout.SeatPos });
                sec.Axis = new double[] { fp.CX + p.OffsetX, fp.CY + p.OffsetY, -Math.Cos(layout.FrontLocal), -Math.Sin(layout.FrontLocal) };
                PlanPreview.DrawTiered(g, w, h, pl, null, null, fp, layout.Edges, stepBefore, sec, selRow,
                    Color.FromArgb(232, 226, 214), Gold, true, ghost);
            }
            else
            {
                PlanPreview.Draw(g, w, h, pl, (List<List<Pt2>>)null, fp, mark, Color.FromArgb(232, 226, 214), Gold, true, ghost);
            }
            // Overlaps are checked only for non-tiered layouts.
            int overlaps = tiered ? 0 : ArrayModel.Overlaps(pl, fp);
            string size = fp.Width.ToString("0.00") + " × " + fp.Depth.ToString("0.00") + " × " + fp.Height.ToString("0.00") + " m";
            // The derived radius is reported only for Radial and Spiral in clear-gap mode, where
            // the radius box is hidden.
            string rad = (p.Mode == ArrayMode.Radial || p.Mode == ArrayMode.Spiral) && p.ClearGap ? "   ·   radius " + ArrayModel.UsedRadius(p, fp, pl.Count).ToString("0.00") + " m" : "";
            string tierNote = "";
            if (tiered)
            {
                double[] lv = layout.Levels;
                // Legroom is the row depth minus the back gap and the seat depth, shown as 0 if
                // negative. Example: 0.9 − 0.05 − 0.5 = 0.35.
                double legroom = layout.Depth - p.TierBackGap - layout.SeatDepth;
                tierNote = "   ·   " + lv.Length + " rows, back row +" + (lv[lv.Length - 1] - lv[0]).ToString("0.00") + " m"
                         + "   ·   row " + layout.Depth.ToString("0.00") + " m = seat " + layout.SeatDepth.ToString("0.00")
                         + " + legroom " + Math.Max(0, legroom).ToString("0.00")
                         + (selRow >= 0 && selRow < lv.Length ? "   ·   R" + (selRow + 1) + ": " + (selRow < layout.PerRow.Length ? layout.PerRow[selRow] + " seats " : "") + "at +" + (lv[selRow] - lv[0]).ToString("0.00") + " m" : "")
                         + (layout.Warning.Length > 0 ? "   ·   ⚠ " + layout.Warning : "");
            }
            Info.Text = pl.Count + (tiered ? " seats" : " elements") + (ghost ? " · original stays (dashed)" : " · first = original")
                      + "  ·  element " + size + rad + tierNote
                      + (overlaps > 0 ? "   ·   ⚠ " + overlaps + " overlap: use Clear gap / more spacing" : "")
                      + (pl.Count >= 2000 ? "   ·   limited to " + 2000 : "");
        }

        private void DrawAlongPath(Graphics g, int w, int h, ArrayParameters p)
        {
            // With fewer than two path points, a centred hint is drawn instead of a layout.
            if (path == null || path.Count < 2)
            {
                using (Font f = new Font("Segoe UI", 11F))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                {
                    string msg = (HasElement ? "Click  \"Pick the path you drew\"  at the top,\nthen click the line / spline / rectangle you drew, and Finish." : "Click the button at the top: first the element,\nthen the line / spline / rectangle you drew, and Finish.")
                                 + "\n\nThe copies are spread along the curve; each one can turn to follow it.";
                    SizeF sz = g.MeasureString(msg, f, w - 80);
                    g.DrawString(msg, f, b, new RectangleF((w - sz.Width) / 2f, (h - sz.Height) / 2f, sz.Width + 4, sz.Height + 4));
                }
                Info.Text = "Array along a path you draw  ·  nothing picked yet";
                return;
            }
            List<Placement> pl = ArrayModel.AlongPath(path, p, fp);
            List<List<Pt2>> guide = new List<List<Pt2>> { new List<Pt2>() };
            // The guide uses each point's X and Y only. Any further values are not drawn in plan.
            foreach (var pt in path) guide[0].Add(new Pt2(pt[0], pt[1]));
            PlanPreview.DrawGuide(g, w, h, pl, guide, fp, mark, Color.FromArgb(232, 226, 214), Gold);
            double len = ArrayModel.PathLength(path);
            Info.Text = pl.Count + (pl.Count == 1 ? " copy" : " copies") + " along " + len.ToString("0.00") + " m"
                      + (chkPathTangent.Checked ? "  ·  following the path" : "")
                      + (pl.Count >= 2000 ? "   ·   limited to " + 2000 : "");
        }

        private void DrawModelTiers(Graphics g, int w, int h, ArrayParameters p)
        {
            // Without tiers, a centred hint replaces the preview, and ModelSeats, which needs
            // tiers[0], is not reached.
            if (tiers == null || tiers.Count == 0)
            {
                using (Font f = new Font("Segoe UI", 11F))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                {
                    string msg = (HasElement ? "Click  \"Pick the stairs (tiers)\"  at the top,\nthen click your stepped floors / tier elements and Finish." : "Click the button at the top: first the element (the chair / seat),\nthen your stepped floors / tier elements, and Finish.")
                                 + "\n\nThe seats are placed on every step, at its height, looking at the stage.";
                    SizeF sz = g.MeasureString(msg, f, w - 80);
                    g.DrawString(msg, f, b, new RectangleF((w - sz.Width) / 2f, (h - sz.Height) / 2f, sz.Width + 4, sz.Height + 4));
                }
                Info.Text = "Seats on tiers modelled in Revit  ·  nothing picked yet";
                return;
            }
            string note;
            PlanPreview.Section sec;
            List<TierSeat> seats = ModelSeats(p, out note, out sec);

            double pitch = TierSeating.Pitch(p, SeatFootprint(p));
            List<Placement> pl = new List<Placement>();
            // Tier seats are converted to plain placements so the shared tiered preview can draw
            // them.
            foreach (TierSeat s in seats) pl.Add(new Placement { X = s.X, Y = s.Y, Z = s.Z, Rot = s.Rot, Row = s.Row });
            List<List<Pt2>> tLoops = new List<List<Pt2>>();
            List<double> tLev = new List<double>();
            // The first and last tiers are taken as the lowest and highest steps.
            double zLow = tiers[0].Z, zHigh = tiers[tiers.Count - 1].Z;
            foreach (TierFace t in tiers)
                foreach (List<Pt2> loop in t.Loops)
                {
                    tLoops.Add(loop);
                    // Each outline gets its step height scaled to 0..1 between those two. Heights
                    // 0, 0.4 and 1.2 give 0, 0.33 and 1. When all steps share one height, 0.5 is
                    // used.
                    tLev.Add(zHigh - zLow > 1e-6 ? (t.Z - zLow) / (zHigh - zLow) : 0.5);
                }
            List<double> rowLevels = new List<double>();
            foreach (double[] r in sec.Rows) rowLevels.Add(r[2]);
            PlanPreview.DrawTiered(g, w, h, pl, tLoops, tLev, SeatFootprint(p), null, null, sec, selRow,
                Color.FromArgb(232, 226, 214), Gold, false, false);
            int perRow = 0;
            // Counts the seats in the selected row for the info line.
            if (selRow >= 0) foreach (Placement pp in pl) if (pp.Row == selRow) perRow++;
            Info.Text = seats.Count + " seats  ·  " + note + "  ·  spacing " + pitch.ToString("0.00") + " m"
                      + (selRow >= 0 && selRow < rowLevels.Count ? "   ·   R" + (selRow + 1) + ": " + perRow + " seats at +" + rowLevels[selRow].ToString("0.00") + " m" : "")
                      + (seats.Count >= 2000 ? "   ·   limited to " + 2000 : "");
        }
    }
}
