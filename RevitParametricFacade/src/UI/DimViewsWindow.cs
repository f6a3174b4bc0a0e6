/*
 * Runs a dialog where the user picks Revit views to dimension automatically and sets the dimension
 * options, with a live preview for sections and elevations. The constructor sorts the project's
 * non-template views into three lists keyed by mode, and the tabs call SetMode, which rebuilds the
 * list, the layout, the go pill and the preview. Ticks are kept by UniqueId in one set that
 * outlives search filtering and tab switches; FillList rebuilds the checked list from that set and
 * raises a flag so its own ItemCheck events are ignored. Redraw restarts a timer that ends in
 * DrawCurrent, which calls the caller-supplied ReadSketch and TrialDims. On go, Accept copies the
 * current mode's ticked views into Chosen and the controls into Options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using RevitParametricFacade.Core;
using View = Autodesk.Revit.DB.View;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Form = System.Windows.Forms.Form;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Automatic dimensions: the view list of one kind (floor plan / sections
    /// / elevations), one tab for each, and the options of what to dimension
    /// under the preview. A floor plan goes on to a next window.
    /// </summary>
    public class DimViewsWindow : Form
    {
        /// <summary>
        /// Read by the caller after the dialog closes; "Line" is set only by the line-across pill.
        /// </summary>
        public string Mode = "Plan";                  // "Plan" / "Section" / "Elevation" / "Line"
        /// <summary>
        /// Filled only by Accept, and only from the list of the mode that is current when go is
        /// pressed.
        /// </summary>
        public List<View> Chosen = new List<View>();  // the ticked views
        public DimViewOptions Options = new DimViewOptions();
        /// <summary>
        /// Stays empty when the dimension type box is at index 0.
        /// </summary>
        public string LineType = "";                  // for the line-across mode

        /// <summary>
        /// One list per entry of modes, filled in the constructor; Preset can add a view later.
        /// </summary>
        readonly Dictionary<string, List<View>> views = new Dictionary<string, List<View>>();
        /// <summary>
        /// Index i belongs to modes[i] and labels[i].
        /// </summary>
        readonly PillButton[] tabs = new PillButton[3];
        readonly string[] modes = { "Plan", "Section", "Elevation" };
        /// <summary>
        /// Item i of this list shows shown[i], except for the single message item that FillList
        /// adds when nothing matches.
        /// </summary>
        readonly CheckedListBox list = new CheckedListBox { CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, BackColor = Color.White };
        readonly TextBox search = new TextBox();
        readonly Label listTitle = new Label { AutoSize = true, ForeColor = Muted, UseMnemonic = false };
        readonly TableLayoutPanel opts = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Bg };
        readonly Label planNote = new Label { AutoSize = false, ForeColor = Muted, UseMnemonic = false };
        PillButton bAllRef, bNoneRef;
        readonly PillButton go = new PillButton();
        readonly PillButton cancel = new PillButton();
        readonly Label previewInfo = new Label { AutoSize = false, ForeColor = Color.FromArgb(56, 178, 164), UseMnemonic = false };

        public Func<View, SectionSketch> ReadSketch;   // reads the picked view from Revit
        public Func<View, DimViewOptions, List<SketchDim>> TrialDims;  // the dimensions for the preview
        readonly SectionCanvas canvas = new SectionCanvas();
        readonly Dictionary<string, SectionSketch> sketches = new Dictionary<string, SectionSketch>();
        /// <summary>
        /// The timer delays the preview so that a burst of option changes ends in one drawing.
        /// </summary>
        readonly Timer sketchTimer = new Timer { Interval = 380 };
        View current;
        /// <summary>
        /// Holds the views now listed, in list order, so that an item index maps back to its view;
        /// it stays empty while the list shows only a message item.
        /// </summary>
        readonly List<View> shown = new List<View>();
        /// <summary>
        /// Kept by UniqueId and not by list index, so ticks survive search filtering, list rebuilds
        /// and tab switches.
        /// </summary>
        readonly HashSet<string> ticked = new HashSet<string>();   // the ticked views (across tabs too)
        CheckBox cLevels, cSlabs, cOverall, cOpen, cOpenW, cGrids, cGridAll, cReplace, cWalls, cWidthAll, cTops, cSpots;
        ComboBox cSide, cGridSide, cType;
        NumericUpDown nFirst, nGap;

        static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
            Muted = Color.FromArgb(122, 118, 108), Gold = Color.FromArgb(184, 151, 95),
            LineC = Color.FromArgb(226, 223, 214), Cream = Color.FromArgb(244, 239, 230);
        /// <summary>
        /// P10 is ten times the display scale, rounded. At 144 dpi the scale is 1.5, so P10 is 15
        /// and P(24) returns 36.
        /// </summary>
        readonly int P10;
        int P(float v) { return (int)Math.Round(v * P10 / 10f); }

        public DimViewsWindow(Document doc, View active, List<string> dimTypes)
        {
            Theme.Hook(this);
            Text = "Pelvatra - " + Loc.T("Auto Dimensions");
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = MinimizeBox = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg; ForeColor = Ink; Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            float dpi = 1f; // floor 1: never scale below 100%
            // If the Graphics object cannot be created, the scale stays at 1.
            try { using (Graphics g = CreateGraphics()) { dpi = Math.Max(1f, g.DpiX / 96f); } } catch { }
            P10 = (int)Math.Round(10f * dpi); // P(x) = scales x (logical pixels) to real pixels

            // Every mode gets an empty list first, so views[Mode] always finds a key even in a
            // project with no views of that kind.
            foreach (string m in modes) views[m] = new List<View>();
            IList<Element> all = null;
            // A failing collector leaves all null, and the three lists stay empty.
            try { all = new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements(); } catch { }
            if (all != null)
                foreach (Element e in all)
                {
                    View v = e as View;
                    if (v == null || v.IsTemplate) continue;
                    string vt = "";
                    try { vt = v.ViewType.ToString(); } catch { }
                    // Plans are taken only for these four view types. Any other view that passes
                    // IsSectionOrElevation goes to Elevation when its type text is "Elevation",
                    // and to Section otherwise.
                    if (DimService.IsPlan(v) && (vt == "FloorPlan" || vt == "CeilingPlan" || vt == "AreaPlan" || vt == "EngineeringPlan"))
                        views["Plan"].Add(v);
                    else if (DimViewService.IsSectionOrElevation(v))
                        views[vt == "Elevation" ? "Elevation" : "Section"].Add(v);
                }
            // Each list is sorted by name, ignoring case, and this order is kept for the list, for
            // Chosen and for the default plan pick.
            foreach (List<View> l in views.Values) l.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // The active view is ticked whatever its kind. Only a section or elevation changes the
            // starting tab; any other view leaves Mode at "Plan".
            if (active != null) { ticked.Add(active.UniqueId); if (DimViewService.IsSectionOrElevation(active)) { string vt = ""; try { vt = active.ViewType.ToString(); } catch { } Mode = vt == "Elevation" ? "Elevation" : "Section"; } }

            // header
            Label h1 = new Label { Text = Loc.T("Auto Dimensions"), Font = new Font("Georgia", 17f), AutoSize = true, Location = new Point(P(24f), P(18f)), UseMnemonic = false };
            Label h2 = new Label { Text = Loc.T("Where do you want the dimensions?"), ForeColor = Muted, AutoSize = true, Location = new Point(P(26f), P(56f)), UseMnemonic = false };
            Controls.Add(h1); Controls.Add(h2);

            // the three tabs with the count
            FlowLayoutPanel tabRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Location = new Point(P(24f), P(84f)), BackColor = Bg };
            string[] labels = { "Floor plan", "Sections", "Elevations" };
            Font tabFont = new Font("Segoe UI Semibold", 10f);
            for (int i = 0; i < 3; i++)
            {
                int ii = i;
                // The count in each tab is taken once, here; views that Preset adds later do not
                // change it.
                string label = Loc.T(labels[i]) + "  (" + views[modes[i]].Count + ")";
                Size tw = TextRenderer.MeasureText(label, tabFont);
                // Each tab is as wide as its text plus 36 logical pixels, but never narrower than
                // 150.
                tabs[i] = new PillButton { Text = label, Font = tabFont, Size = new Size(Math.Max(P(150f), tw.Width + P(36f)), P(42f)), Margin = new Padding(0, 0, P(10f), 0) };
                tabs[i].Click += delegate { SetMode(modes[ii]); };
                tabRow.Controls.Add(tabs[i]);
            }
            // the line-across mode: two points picked in the active view
            string lineLbl = Loc.T("Draw a line across (any view)");
            Size lineT = TextRenderer.MeasureText(lineLbl, tabFont);
            PillButton bLine = new PillButton { Text = lineLbl, Font = tabFont, Size = new Size(lineT.Width + P(36f), P(42f)), Fill = Bg, TextColor = Ink, Border = Gold, Margin = new Padding(P(14f), 0, 0, 0) };
            new ToolTip().SetToolTip(bLine, Loc.T("Click two points in the active view: every wall face, column, beam, slab edge, door, window, grid and level the line crosses is dimensioned. Repeat; Esc to finish."));
            // Closes with OK without running Accept, so Chosen and Options are not refreshed; the
            // caller tells this exit apart by Mode being "Line".
            bLine.Click += delegate { Mode = "Line"; LineType = cType != null && cType.SelectedIndex > 0 ? cType.SelectedItem.ToString() : ""; DialogResult = DialogResult.OK; Close(); };
            tabRow.Controls.Add(bLine);
            Controls.Add(tabRow);
            // The top of the list area sits under the tab row: 84 + 42 + 20 gives 146 logical
            // pixels.
            int y0 = P(84f) + P(42f) + P(20f);

            // the left column: the list with All / None and the search
            listTitle.Location = new Point(P(26f), y0);
            search.Location = new Point(P(26f), y0 + P(24f)); search.Width = P(290f);
            list.Location = new Point(P(26f), y0 + P(56f)); list.Size = new Size(P(290f), P(250f));
            PillButton bAll = new PillButton { Text = Loc.T("All"), Size = new Size(P(80f), P(32f)), Fill = Bg, TextColor = Ink, Border = LineC, Location = new Point(P(26f), list.Bottom + P(8f)) };
            PillButton bNone = new PillButton { Text = Loc.T("None"), Size = new Size(P(80f), P(32f)), Fill = Bg, TextColor = Ink, Border = LineC, Location = new Point(P(114f), list.Bottom + P(8f)) };
            Controls.Add(listTitle); Controls.Add(search); Controls.Add(list); Controls.Add(bAll); Controls.Add(bNone);

            search.TextChanged += delegate { FillList(); };
            // All does nothing in plan mode, where only one plan may be ticked.
            bAll.Click += delegate { if (Mode != "Plan") { foreach (View v in shown) ticked.Add(v.UniqueId); FillList(); } };
            // None unticks only the views the search shows; ticks of views filtered out stay.
            bNone.Click += delegate { foreach (View v in shown) ticked.Remove(v.UniqueId); FillList(); };
            // ItemCheck fires before the box changes, so the tick set follows e.NewValue, and the
            // follow-up work is posted with BeginInvoke so that it runs after the change is done.
            list.ItemCheck += delegate(object s, ItemCheckEventArgs e)
            {
                // Ignores the events that FillList causes and clicks on the message item, whose
                // index is past the end of shown.
                if (filling || e.Index < 0 || e.Index >= shown.Count) return;
                string id = shown[e.Index].UniqueId;
                if (e.NewValue == CheckState.Checked)
                {
                    // Clears every plan tick before the new one is added, and rebuilds the list
                    // after the event so the box ticked before is cleared on screen.
                    if (Mode == "Plan") // the floor plan: one alone
                    {
                        foreach (View v in views["Plan"]) ticked.Remove(v.UniqueId);
                        BeginInvoke(new Action(FillList));
                    }
                    ticked.Add(id);
                    // Ticking a section or elevation also previews it.
                    if (Mode != "Plan") { View v = shown[e.Index]; BeginInvoke(new Action(delegate { Show(v); })); }
                }
                else ticked.Remove(id);
                BeginInvoke(new Action(UpdateGo));
            };

            // the preview of the highlighted view
            canvas.Location = new Point(list.Right + P(24f), y0);
            // The preview reaches down to the bottom of the All / None row.
            canvas.Size = new Size(P(800f), bAll.Bottom - y0);
            Controls.Add(canvas);
            // The timer runs once per restart: the first tick stops it before drawing.
            sketchTimer.Tick += delegate { sketchTimer.Stop(); DrawCurrent(); };
            // Selecting a row previews it without ticking it.
            list.SelectedIndexChanged += delegate { if (!filling && list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count) Show(shown[list.SelectedIndex]); };

            // the options under the preview (one column each: heights / widths / style)
            opts.Location = new Point(P(26f), canvas.Bottom + P(16f));
            Func<string, Label> head = s => new Label { Text = Loc.T(s), Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Gold, AutoSize = true, Margin = new Padding(0, P(6f), 0, P(2f)), UseMnemonic = false };
            Func<string, bool, CheckBox> cb = (s, on) => new CheckBox { Text = Loc.T(s), Checked = on, AutoSize = true, Margin = new Padding(0, P(2f), 0, P(2f)), UseMnemonic = false };
            // Builds a one-line row: a muted caption, then the given control with its margin set
            // to zero.
            Func<string, Control, FlowLayoutPanel> row = delegate(string s, Control c)
            {
                FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Bg, Margin = new Padding(0, P(3f), 0, P(3f)) };
                p.Controls.Add(new Label { Text = Loc.T(s), ForeColor = Muted, AutoSize = true, Margin = new Padding(0, P(5f), P(8f), 0), UseMnemonic = false });
                c.Margin = new Padding(0);
                p.Controls.Add(c);
                return p;
            };
            TableLayoutPanel colH = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Bg, Margin = new Padding(0, 0, P(26f), 0) };
            TableLayoutPanel colW = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Bg, Margin = new Padding(0, 0, P(26f), 0) };
            TableLayoutPanel colS = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Bg, Margin = new Padding(0) };
            colH.Controls.Add(head("Heights (vertical strings)"));
            colH.Controls.Add(cLevels = cb("Levels (floor to floor)", true));
            colH.Controls.Add(cSlabs = cb("Floor slabs: top and bottom (thickness)", true));
            colH.Controls.Add(cTops = cb("Wall tops, beam soffits and foundations", true));
            colH.Controls.Add(cOverall = cb("Overall height", true));
            colH.Controls.Add(cSpots = cb("Level marks (spot elevations) on slabs, roofs and wall tops", true));
            colH.Controls.Add(cOpen = cb("Doors and windows: sill and head heights", true));
            cSide = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(130f), FlatStyle = FlatStyle.Flat };
            cSide.Items.AddRange(new object[] { Loc.T("Left"), Loc.T("Right"), Loc.T("Both sides") }); cSide.SelectedIndex = 0;
            colH.Controls.Add(row("Side", cSide));
            colW.Controls.Add(head("Widths (horizontal strings)"));
            colW.Controls.Add(cWalls = cb("Walls and columns: thicknesses and clear spans", true));
            colW.Controls.Add(cWidthAll = cb("Overall width", true));
            colW.Controls.Add(cGrids = cb("Grids (grid to grid)", true));
            colW.Controls.Add(cGridAll = cb("First to last grid", true));
            colW.Controls.Add(cOpenW = cb("Doors and windows: width and position from the walls", true));
            cGridSide = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(130f), FlatStyle = FlatStyle.Flat };
            cGridSide.Items.AddRange(new object[] { Loc.T("Top"), Loc.T("Bottom") }); cGridSide.SelectedIndex = 0;
            colW.Controls.Add(row("Grid strings at the", cGridSide));
            colS.Controls.Add(head("Style"));
            cType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(210f), FlatStyle = FlatStyle.Flat };
            cType.Items.Add(Loc.T("Project default"));
            if (dimTypes != null) foreach (string t in dimTypes) cType.Items.Add(t);
            cType.SelectedIndex = 0;
            colS.Controls.Add(row("Dimension type", cType));
            // The offsets are in paper millimetres, in steps of 0.5, from 2 to 40 for the first
            // string and from 3 to 30 between strings.
            nFirst = new NumericUpDown { Minimum = 2, Maximum = 40, DecimalPlaces = 1, Increment = 0.5M, Value = 10, Width = P(64f) };
            nGap = new NumericUpDown { Minimum = 3, Maximum = 30, DecimalPlaces = 1, Increment = 0.5M, Value = 7, Width = P(64f) };
            colS.Controls.Add(row("First string from the building (mm on paper)", nFirst));
            colS.Controls.Add(row("Between strings (mm on paper)", nGap));
            colS.Controls.Add(cReplace = cb("Replace the dimensions Pelvatra made before", true));
            opts.ColumnCount = 3;
            opts.Controls.Add(colH); opts.Controls.Add(colW); opts.Controls.Add(colS);
            // Any option change redraws the preview without refitting it.
            foreach (CheckBox c in new CheckBox[] { cLevels, cSlabs, cOverall, cOpen, cOpenW, cGrids, cGridAll, cReplace, cWalls, cWidthAll, cTops, cSpots })
                c.CheckedChanged += (null2, e2) => Redraw(false);
            foreach (ComboBox c in new ComboBox[] { cSide, cGridSide, cType })
                c.SelectedIndexChanged += (null3, e3) => Redraw(false);
            foreach (NumericUpDown nud in new NumericUpDown[] { nFirst, nGap })
                nud.ValueChanged += (null4, e4) => Redraw(false);
            Controls.Add(opts);

            // the plan note replaces the options in plan mode (beside the list)
            planNote.Location = new Point(list.Right + P(30f), y0 + P(4f));
            planNote.Text = Loc.T("Pick the floor plan. Next you choose what to dimension in it: the outside strings (openings, walls, grids, overall), the rooms, curtain walls, stairs and objects - with a live preview.");
            // The note's height is measured with word wrap at 380 logical pixels, and 8 pixels are
            // added below it.
            planNote.Size = TextRenderer.MeasureText(planNote.Text, Font, new Size(P(380f), int.MaxValue), TextFormatFlags.WordBreak); planNote.Width = P(380f); planNote.Height += P(8f);
            Controls.Add(planNote);
            // Kept so that SetMode can hide All and None in plan mode.
            bAllRef = bAll; bNoneRef = bNone;

            // the bottom of the page: the cancel / go pills ---------------------
            go.Fill = Ink; go.TextColor = Cream; go.Font = tabFont;
            cancel.Fill = Bg; cancel.TextColor = Ink; cancel.Border = LineC; cancel.Font = tabFont; cancel.Text = Loc.T("Cancel");
            Controls.Add(go); Controls.Add(cancel); Controls.Add(previewInfo);
            // Accept returns false when nothing is ticked, and the window then stays open.
            go.Click += delegate { if (Accept()) { DialogResult = DialogResult.OK; Close(); } };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // KeyPreview lets Esc reach the form even while a child control has focus.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            // Redraw returns early until the window has a handle, so the first preview can only
            // start here.
            Shown += delegate { Loc.Apply(this); DoLayout(); Redraw(true); };
            FormClosed += delegate { sketchTimer.Stop(); };

            // Builds the list and the go state for the starting mode; its Redraw does nothing yet,
            // since no handle exists.
            SetMode(Mode);
        }

        void DoLayout()
        {
            // The right edge is the widest of the options or the plan note, the canvas or the
            // list, and the list again, plus a 26-pixel margin. The button row sits 16 pixels
            // below the lower of list bottom + 48 and the options or note bottom.
            bool plan = Mode == "Plan";
            canvas.Visible = !plan;
            opts.Location = new Point(P(26f), canvas.Bottom + P(16f));
            int right = Math.Max(Math.Max(opts.Visible ? opts.Right : planNote.Right,
                plan ? list.Right : canvas.Right), list.Right) + P(26f);
            int row = Math.Max(list.Bottom + P(48f), opts.Visible ? opts.Bottom : planNote.Bottom) + P(16f);
            // Outside plan mode the canvas grows to the right edge when the options are wider than
            // it.
            if (!plan && canvas.Width < right - P(26f) - canvas.Left) canvas.Width = right - P(26f) - canvas.Left;
            foreach (PillButton p in new PillButton[] { go, cancel }) { p.Size = new Size(TextRenderer.MeasureText(p.Text, p.Font).Width + P(44f), P(42f)); }
            go.Location = new Point(right - go.Width - P(4f), row);
            cancel.Location = new Point(go.Left - cancel.Width - P(10f), row);
            // The client area is at least 640 logical pixels wide, so the pills are placed again
            // below against the final width.
            ClientSize = new Size(Math.Max(right, P(640f)), row + P(42f) + P(20f));
            go.Location = new Point(ClientSize.Width - go.Width - P(26f), row);
            cancel.Location = new Point(go.Left - cancel.Width - P(10f), row);
            previewInfo.Visible = Mode != "Plan" && previewInfo.Text.Length > 0;
            previewInfo.Location = new Point(P(26f), row + P(4f));
            // The preview text takes the width left of the cancel pill, but at least 100 logical
            // pixels.
            previewInfo.Size = new Size(Math.Max(P(100f), cancel.Left - P(40f)), P(36f));
            // oversize on a small screen: fit the screen's working area and
            // scroll the content (so the pills stay visible for any resolution)
            try
            {
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                // The window may use up to 92% of the width and 90% of the height of the working
                // area of the screen under the cursor; a 1920 x 1040 area gives 1766 x 936.
                int maxW = (int)(wa.Width * 0.92), maxH = (int)(wa.Height * 0.90);
                if (Width > maxW || Height > maxH)
                {
                    AutoScroll = true;
                    bool needH = Width > maxW;
                    // if the width fits, no horizontal scrollbar: keep it out of the fit (and of the range)
                    if (!needH) { try { HorizontalScroll.Maximum = 0; HorizontalScroll.Visible = false; } catch { } }
                    // When only the height is too large, the width grows by one vertical scrollbar
                    // so it does not cover content, and it is still capped at maxW.
                    Size = new Size(Math.Min(Width + (needH ? 0 : SystemInformation.VerticalScrollBarWidth), maxW), Math.Min(Height, maxH));
                }
                // The window is centred on that working area, whether or not it was shrunk.
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            }
            catch { }
        }

        /// <summary>
        /// Called by the caller to show a line of text under the preview; it stays hidden in plan
        /// mode and while the text is empty.
        /// </summary>
        public void ShowPreviewInfo(string text)
        {
            previewInfo.Text = "✓  " + text;
            DoLayout();
        }

        void Show(View v)
        {
            // Picking the view already shown does not restart the preview.
            if (v == null || (current != null && current.UniqueId == v.UniqueId)) return;
            current = v;
            Redraw(true);
        }

        /// <summary>
        /// One re-drawing path: picks the current view, marks the preview busy
        /// and restarts the timer, so the drawing follows a moment after the
        /// options stop changing.
        /// </summary>
        void Redraw(bool fit)
        {
            if (Mode == "Plan" || !IsHandleCreated) return;
            // If the current view is missing from the mode's list, the first ticked view in that
            // list is taken, otherwise the first listed one; current stays null when there is
            // none.
            if (current == null || !views[Mode].Exists(x => x.UniqueId == current.UniqueId))
            {
                current = views[Mode].Find(x => ticked.Contains(x.UniqueId));
                if (current == null && shown.Count > 0) current = shown[0];
            }
            canvas.Busy = true;
            canvas.Invalidate();
            // The canvas is fitted only when the view or the mode changes; option changes keep it
            // as it is.
            if (fit) canvas.Fit();
            sketchTimer.Stop();
            // Stopping first restarts the countdown, so the drawing follows 380 ms after the last
            // change.
            sketchTimer.Start();
        }

        /// <summary>
        /// The heavy part: read the view once (then kept per view), then the
        /// strings for the current options.
        /// </summary>
        void DrawCurrent()
        {
            View v = current;
            if (v == null)
            {
                canvas.Busy = false;
                canvas.SetSketch(null);
                canvas.Status = Loc.T("There are no views of this kind in the project.");
                return;
            }
            if (ReadSketch == null)
            {
                canvas.Busy = false;
                canvas.Status = Loc.T("The drawing needs Revit.");
                canvas.Invalidate();
                return;
            }
            Cursor saved = Cursor; Cursor = Cursors.WaitCursor;
            try
            {
                SectionSketch s;
                // Each view is read once and then served from the cache, while TrialDims runs on
                // every drawing with the options of that moment.
                if (!sketches.TryGetValue(v.UniqueId, out s)) { s = ReadSketch(v); sketches[v.UniqueId] = s; }
                List<SketchDim> dims = new List<SketchDim>();
                // A null result from TrialDims leaves the list empty.
                if (TrialDims != null) { DimViewOptions opt = Read(); dims = TrialDims(v, opt) ?? dims; }
                // The dimensions are set before the sketch is handed to the canvas.
                canvas.Dims = dims; canvas.Busy = false;
                canvas.SetSketch(s);
            }
            catch (Exception ex)
            {
                canvas.Busy = false;
                // Any failure while reading or computing ends in the status text and in the log,
                // and the canvas shows no sketch.
                canvas.Status = ex.Message;
                canvas.SetSketch(null);
                RevitParametricFacade.Core.Log.Write("dims drawing: " + ex);
            }
            finally { Cursor = saved; }
        }

        /// <summary>
        /// Opens the dialog on one section or elevation with given options. The view is added to
        /// its list if it is not there, it becomes the only tick, and the mode follows its type:
        /// any view that is not "Elevation" goes to Section.
        /// </summary>
        public void Preset(View v, DimViewOptions o)
        {
            if (v == null) return;
            string vt = ""; try { vt = v.ViewType.ToString(); } catch { }
            string mode = vt == "Elevation" ? "Elevation" : "Section";
            if (!views[mode].Exists(x => x.UniqueId == v.UniqueId)) views[mode].Add(v);
            ticked.Clear(); ticked.Add(v.UniqueId);
            if (o != null)
            {
                cLevels.Checked = o.Levels; cSlabs.Checked = o.Slabs; cOverall.Checked = o.Overall; cOpen.Checked = o.Openings; cOpenW.Checked = o.OpeningWidths;
                cWalls.Checked = o.Walls; cWidthAll.Checked = o.WidthOverall; cTops.Checked = o.Tops; cSpots.Checked = o.Spots; cGrids.Checked = o.Grids; cGridAll.Checked = o.GridOverall;
                // Any Side other than "Right" or "Both" selects Left; this is the reverse of the
                // mapping in Read.
                cSide.SelectedIndex = o.Side == "Right" ? 1 : o.Side == "Both" ? 2 : 0;
                cGridSide.SelectedIndex = o.GridSide == "Bottom" ? 1 : 0;
                // Values outside the box's range are clamped, so a FirstMm of 50 becomes 40.
                nFirst.Value = (decimal)Math.Max((double)nFirst.Minimum, Math.Min((double)nFirst.Maximum, o.FirstMm));
                nGap.Value = (decimal)Math.Max((double)nGap.Minimum, Math.Min((double)nGap.Maximum, o.GapMm));
                // Index 0 is the default entry, so a type name that is not found, or an empty one,
                // selects the default.
                int i = cType.Items.IndexOf(o.DimType ?? "");
                cType.SelectedIndex = i > 0 ? i : 0;
                // Replace is set on whatever the given options say.
                cReplace.Checked = true;
            }
            SetMode(mode);
        }

        void SetMode(string m)
        {
            Mode = m;
            // The active tab is drawn filled with ink and cream text, the others with the
            // background color and a light border.
            for (int i = 0; i < 3; i++) { bool a = modes[i] == m; tabs[i].Fill = a ? Ink : Bg; tabs[i].TextColor = a ? Cream : Ink; tabs[i].Border = a ? Ink : LineC; tabs[i].Invalidate(); }
            listTitle.Text = Loc.T(m == "Plan" ? "Choose the floor plan" : m == "Section" ? "Choose the sections (one or more)" : "Choose the elevations (one or more)");
            opts.Visible = m != "Plan";
            planNote.Visible = m == "Plan";
            if (bAllRef != null) bAllRef.Visible = m != "Plan";
            if (bNoneRef != null) bNoneRef.Visible = m != "Plan";
            go.Text = Loc.T(m == "Plan" ? "Next" : "Dimension");
            // Leaves exactly one plan ticked: the first ticked plan in sorted order, or else the
            // first plan. It leaves none only when the project has no plans.
            if (m == "Plan") // the floor plan: a single choice
            {
                List<View> pl = views["Plan"];
                View already = pl.Find(v => ticked.Contains(v.UniqueId));
                foreach (View v in pl) ticked.Remove(v.UniqueId);
                if (already != null) ticked.Add(already.UniqueId);
                else if (pl.Count > 0) ticked.Add(pl[0].UniqueId);
            }
            FillList();
            DoLayout();
            UpdateGo();
            // Cleared so that Redraw picks a view from the new mode's list.
            current = null;
            Redraw(true);
        }

        bool filling = false;

        void FillList()
        {
            // Set while the list is rebuilt so the ItemCheck handler ignores the events that
            // Items.Add raises.
            filling = true;
            list.BeginUpdate();
            list.Items.Clear(); shown.Clear();
            string q = search.Text.Trim();
            foreach (View v in views[Mode])
            {
                // Keeps views whose name contains the trimmed search text, ignoring case; an empty
                // search keeps them all.
                if (q.Length > 0 && v.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                shown.Add(v);
                list.Items.Add(v.Name, ticked.Contains(v.UniqueId));
            }
            // The message item is never backed by shown, so the index checks in the handlers skip
            // it.
            if (shown.Count == 0) list.Items.Add(Loc.T(views[Mode].Count == 0 ? "There are no views of this kind in the project." : "No view matches the search."), false);
            list.EndUpdate();
            filling = false;
            UpdateGo();
        }

        void UpdateGo()
        {
            int n = 0;
            // Counts ticks over the whole list of the mode, so ticks hidden by the search still
            // enable go.
            foreach (View v in views[Mode]) if (ticked.Contains(v.UniqueId)) n++;
            go.Enabled = n > 0;
            go.Fill = n > 0 ? Ink : LineC;
            go.Invalidate();
        }

        bool Accept()
        {
            Chosen.Clear();
            // Chosen follows the sorted list order and includes ticked views that the search
            // hides.
            foreach (View v in views[Mode]) if (ticked.Contains(v.UniqueId)) Chosen.Add(v);
            if (Chosen.Count == 0) return false;
            Options = Read();
            return true;
        }

        DimViewOptions Read()
        {
            // Side index 0, 1 or 2 maps to Left, Right or Both, and DimType is empty for the
            // default entry; Preset uses the same mapping in reverse.
            return new DimViewOptions
            {
                Levels = cLevels.Checked, Slabs = cSlabs.Checked, Overall = cOverall.Checked, Openings = cOpen.Checked, OpeningWidths = cOpenW.Checked,
                Walls = cWalls.Checked, WidthOverall = cWidthAll.Checked, Tops = cTops.Checked, Spots = cSpots.Checked, Grids = cGrids.Checked, GridOverall = cGridAll.Checked,
                Side = cSide.SelectedIndex == 1 ? "Right" : cSide.SelectedIndex == 2 ? "Both" : "Left",
                GridSide = cGridSide.SelectedIndex == 1 ? "Bottom" : "Top",
                FirstMm = (double)nFirst.Value, GapMm = (double)nGap.Value,
                DimType = cType.SelectedIndex > 0 ? cType.SelectedItem.ToString() : "",
                Replace = cReplace.Checked
            };
        }
    }
}
