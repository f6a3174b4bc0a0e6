/*
 * Keeps a list of closing lines and mirrors the current one into WinForms controls owned by the
 * host. Show writes a line into the controls and Store reads them back. Writes happen under the
 * syncing flag, so the change events they raise are ignored by Sync and NodeTyped. Editing
 * handlers call Sync, which either switches to a newly picked line or stores the edits and
 * refreshes the line list and visibility. The LinePad reaches the list through this editor and
 * reports drawn points through PointsChanged. The editor also tracks the drawing and node-adding
 * modes, the hint text, and optional node-position boxes wired in later through Nodes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // One controller for the closing-lines editor: every host keeps its own controls, wires what
    // it has, and hands this controller the controls.
    public sealed class ClosingLinesEditor
    {
        public readonly LinePad Pad;
        public Panel Card;
        /// <summary>
        /// Stores pending edits first, then reports true only when the master box is ticked and at
        /// least one switched-on line parses to two or more points.
        /// </summary>
        public bool On { get { Store(); if (!chkOn.Checked) return false; foreach (var l in lines) if (l.On && ClosingLines.Points(l.Pts).Count >= 2) return true; return false; } }
        /// <summary>
        /// Stores first, then returns a copy, so callers cannot alter the edited list.
        /// </summary>
        public List<ClosingLine> Lines { get { Store(); return ClosingLines.Copy(lines); } }
        internal List<ClosingLine> All { get { return lines; } }
        internal int Current { get { return cur; } }
        /// <summary>
        /// Unlike Lines, this returns the live current line, not a copy.
        /// </summary>
        internal ClosingLine Edited { get { Store(); return lines[cur]; } }
        /// <summary>
        /// Each side is clamped to at least 0.1, so a host size of 0 x 3 reads as 0.1 x 3 and later
        /// scaling never sees zero.
        /// </summary>
        internal SizeF Metres { get { var m = size(); return new SizeF(Math.Max(0.1f, m.Width), Math.Max(0.1f, m.Height)); } }
        internal bool Enabled { get { return chkOn.Checked; } }
        /// <summary>
        /// A SelectedIndex of -1, with nothing chosen, reads as kind 0.
        /// </summary>
        internal int Kind { get { return Math.Max(0, cKind.SelectedIndex); } }
        internal bool Adding { get { return adding; } }
        internal int LineCount { get { return lines.Count; } }

        readonly List<ClosingLine> lines = new List<ClosingLine>();
        readonly CheckBox chkOn, chkLineOn;
        readonly ComboBox cLine, cKind;
        readonly NumericUpDown nW, nF, nX, nY, nTurn, nLen, nStart, nEnd;
        readonly Label hint;
        NumericUpDown nNodeX, nNodeY;
        Action<bool> showAdding;
        Func<bool> restoring;
        int cur;
        /// <summary>
        /// syncing is raised while this class writes into controls, so the events those writes fire
        /// are ignored by Sync and NodeTyped.
        /// </summary>
        bool adding, syncing;
        readonly Action changed;
        readonly Action<Control, bool> vis;
        readonly Func<SizeF> size;
        internal Action StateChanged;   // the host's footer / save state

        internal ClosingLinesEditor(Action changed, Action<Control, bool> vis, Func<SizeF> size,
            CheckBox on, ComboBox line, ComboBox kind, CheckBox lineOn,
            NumericUpDown w, NumericUpDown f, NumericUpDown x, NumericUpDown y,
            NumericUpDown turn, NumericUpDown len, NumericUpDown start, NumericUpDown end,
            LinePad pad, Label hint)
        {
            this.changed = changed; this.vis = vis; this.size = size;
            chkOn = on; cLine = line; cKind = kind; chkLineOn = lineOn;
            nW = w; nF = f; nX = x; nY = y; nTurn = turn; nLen = len; nStart = start; nEnd = end;
            Pad = pad; this.hint = hint;
            // The list always holds at least one line so that lines[cur] is valid; Store, Load,
            // Restore and Remove keep this rule.
            lines.Add(new ClosingLine());
            // The pad is linked before Show, which calls Pad.LineShown.
            Pad.Editor = this;
            Show();
        }

        // hosts with node boxes hand them in here: the two boxes move the selected node
        internal void Nodes(NumericUpDown x, NumericUpDown y, Control addButton,
            Action<bool> look, Func<bool> loading)
        {
            nNodeX = x; nNodeY = y; showAdding = look; restoring = loading;
            // Both boxes route through NodeTyped, which ignores changes made while syncing.
            nNodeX.ValueChanged += delegate { NodeTyped(); };
            nNodeY.ValueChanged += delegate { NodeTyped(); };
            // Passing true fills the boxes with the selected node's position right away.
            UpdateNodeBoxes(true);
        }

        /// <summary>
        /// Returns the placed points of switched-on lines that have at least two placed points. An
        /// off switch or a null list gives an empty result, and a line whose placement throws is
        /// skipped rather than failing the call.
        /// </summary>
        public static List<List<Pt2>> Placed(bool on, List<ClosingLine> lines, double w, double h)
        {
            var r = new List<List<Pt2>>();
            if (!on || lines == null) return r;
            foreach (var l in lines)
                if (l != null && l.On) try { var p = ClosingLines.Placed(l, w, h); if (p.Count >= 2) r.Add(p); } catch { }
            return r;
        }

        public void Load(bool on, List<ClosingLine> from)
        {
            lines.Clear();
            // The incoming lines are copied, so later edits leave the caller's list untouched.
            if (from != null) lines.AddRange(ClosingLines.Copy(from));
            if (lines.Count == 0) lines.Add(new ClosingLine());
            cur = 0;
            // Ticking the box under syncing stops Sync from storing old control values into the
            // newly loaded line; the previous flag value is put back rather than cleared.
            bool s = syncing; syncing = true; try { chkOn.Checked = on; } finally { syncing = s; }
            Show();
        }

        // every editing handler calls this first: the bar edits the CURRENT line
        public void Sync()
        {
            if (syncing) return;
            // If the combo shows a different valid index, the old line is stored before the switch
            // and any drawing in progress is cancelled. Otherwise the edits are stored and the
            // labels are refreshed.
            if (cLine.SelectedIndex >= 0 && cLine.SelectedIndex != cur && cLine.SelectedIndex < lines.Count) { Store(); cur = cLine.SelectedIndex; Pad.CancelDrawing(); Show(); }
            else { Store(); RefreshList(); }
            bool on = chkOn.Checked;
            // Every editing control, the pad included, is shown or hidden with the master box.
            foreach (var c in new Control[] { cLine, chkLineOn, cKind, nW, nF, nX, nY, nTurn, nLen, nStart, nEnd, Pad }) vis(c, on);
            // Switching the lines off also leaves adding mode.
            if (!on && adding) SetAdding(false);
            UpdateNodeBoxes(false); Pad.Invalidate(); UpdateHint();
        }

        /// <summary>
        /// Stores first so the saved state includes control values not yet written into the line.
        /// </summary>
        public string State() { Store(); return SettingsStore.Serialize(new FacadeDialog.LinesBox { L = lines, Cur = cur }); }
        public void Restore(string s)
        {
            // Only text starting with "pelvatra" is deserialized; anything else restores a single
            // empty line.
            var b = !string.IsNullOrEmpty(s) && s.StartsWith("pelvatra") ? SettingsStore.Deserialize<FacadeDialog.LinesBox>(s) : null;
            lines.Clear();
            // Unlike Load, the deserialized lines are added as they are, without copying.
            if (b != null && b.L != null) lines.AddRange(b.L);
            if (lines.Count == 0) lines.Add(new ClosingLine());
            cur = b != null ? Math.Max(0, Math.Min(lines.Count - 1, b.Cur)) : 0;
            Show();
        }

        internal void PointsChanged(List<Pt2> pts)
        {
            // Drawing points switches the lines on; this happens under syncing so that Sync does
            // not fire.
            if (!chkOn.Checked) { syncing = true; try { chkOn.Checked = true; } finally { syncing = false; } }
            // Points are kept as text via ClosingLines.Text before the host is notified.
            lines[cur].Pts = ClosingLines.Text(pts); RefreshList(); UpdateHint(); changed();
        }

        // a new drawing starts without the moves, turn and trims of the line drawn before it
        internal void ResetPlacement()
        {
            bool s = syncing; syncing = true;
            // Moves and turn go to 0, length and end to 100 percent, and start to 0.
            try { Set(nX, 0); Set(nY, 0); Set(nTurn, 0); Set(nLen, 100); Set(nStart, 0); Set(nEnd, 100); chkLineOn.Checked = true; }
            finally { syncing = s; }
            // Stores so the current line takes the reset values.
            Store();
        }

        /// <summary>
        /// Copies the controls into the current line. The percentage boxes for floor, length, start
        /// and end are divided by 100, so a Length box of 100 stores 1.0. This also restores the
        /// non-empty list and an in-range cur.
        /// </summary>
        void Store()
        {
            if (lines.Count == 0) lines.Add(new ClosingLine());
            cur = Math.Max(0, Math.Min(lines.Count - 1, cur));
            ClosingLine l = lines[cur];
            l.Kind = Math.Max(0, cKind.SelectedIndex); l.On = chkLineOn.Checked;
            l.Width = (double)nW.Value; l.Floor = (double)nF.Value / 100.0;
            l.MoveX = (double)nX.Value; l.MoveY = (double)nY.Value; l.Turn = (double)nTurn.Value;
            l.Length = (double)nLen.Value / 100.0; l.Start = (double)nStart.Value / 100.0; l.End = (double)nEnd.Value / 100.0;
        }

        /// <summary>
        /// The inverse of Store: percentages are multiplied by 100, the kind is clamped to 0..4,
        /// and Set clamps each value to its box's range. Afterwards the pad is told, adding mode
        /// ends, and the node boxes and hint are refreshed.
        /// </summary>
        void Show()
        {
            cur = Math.Max(0, Math.Min(lines.Count - 1, cur));
            ClosingLine l = lines[cur];
            bool s = syncing; syncing = true;
            try
            {
                cKind.SelectedIndex = Math.Max(0, Math.Min(4, l.Kind)); chkLineOn.Checked = l.On;
                Set(nW, l.Width); Set(nF, l.Floor * 100); Set(nX, l.MoveX); Set(nY, l.MoveY);
                Set(nTurn, l.Turn); Set(nLen, l.Length * 100); Set(nStart, l.Start * 100); Set(nEnd, l.End * 100);
                RefreshList();
            }
            finally { syncing = s; }
            Pad.LineShown();
            if (adding) SetAdding(false);
            UpdateNodeBoxes(true);
            UpdateHint();
        }

        public static readonly Color LineGold = Color.FromArgb(212, 176, 110);

        void RefreshList()
        {
            bool s = syncing; syncing = true;
            try
            {
                var named = new List<string>();
                for (int i = 0; i < lines.Count; i++) named.Add(ClosingLines.Label(lines[i], i));
                // an identical list is never cleared and refilled
                bool same = cLine.Items.Count == named.Count;
                // Items are compared by their text; this method only ever adds strings.
                for (int i = 0; same && i < named.Count; i++) if ((string)cLine.Items[i] != named[i]) same = false;
                if (!same)
                {
                    cLine.BeginUpdate(); cLine.Items.Clear(); cLine.Items.AddRange(named.ToArray()); cLine.EndUpdate();
                }
                // Selecting under syncing stops the combo's selection event from making Sync
                // switch lines.
                if (cLine.SelectedIndex != cur) cLine.SelectedIndex = cur;
            }
            finally { syncing = s; }
        }

        internal void UpdateHint()
        {
            if (hint != null)
            {
                int n = ClosingLines.Points(lines[cur].Pts).Count;
                // When not drawing, the hint shows the adding instructions, the node count with
                // editing help once there are 2+ points, or a prompt to draw. While drawing, it
                // depends on Kind: 0 asks for two clicks, 3 for three points, 4 for a drag, and
                // any other kind for clicked points.
                hint.Text = !Pad.Drawing
                    ? (adding
                        ? Loc.T("Adding nodes: click on the line to add a node (drag it right away) · click away from the line to extend it · right-click or Done to finish")
                        : (n >= 2
                            ? ("✓  " + n + " " + Loc.T("nodes") + " · " + Loc.T("drag a node to move it · drag the line to move it all, Ctrl + drag to turn it · Add nodes (or double-click the line) adds one · right-click a node to delete it"))
                            : Loc.T("No line yet: press Draw on the pad")))
                    : (Kind == 0 ? Loc.T("Click the start and the end of the line on the pad")
                        : (Kind == 3 ? Loc.T("Click 3 points on the pad: start, a point on the arc, end")
                        : (Kind == 4 ? Loc.T("Press and drag on the pad to draw")
                            : Loc.T("Click points on the pad · double-click or right-click to finish"))));
                FitHint();
            }
        }

        // the hint label (and its host) grows or shrinks to fit its wrapped text
        void FitHint()
        {
            try
            {
                // The text is measured at the label's width (at least 40) with a very tall limit,
                // so only wrapping decides the height; 4 is added and the minimum is 16.
                int h = Math.Max(16, TextRenderer.MeasureText(hint.Text ?? "", hint.Font,
                    new Size(Math.Max(40, hint.Width), 100000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 4);
                // The host keeps its margin around the label: for a host of 40 and a label of 20,
                // a new height of 36 makes the host 56.
                if (h != hint.Height) { var host = hint.Parent; int d = host != null ? host.Height - hint.Height : 0; hint.Height = h; if (host != null) host.Height = h + d; }
            }
            catch { }
        }

        // one way out of the drawing and adding modes
        internal void SelectMode()
        {
            // Cancels the drawing, then redraws the stored line.
            if (Pad.Drawing) { Pad.CancelDrawing(); Pad.LineShown(); }
            if (adding) SetAdding(false);
            UpdateHint(); Pad.Invalidate();
            if (StateChanged != null) StateChanged();
        }
        internal void ToggleAdding()
        {
            // no line yet: adding nodes has nothing to add them to - say so
            if (ClosingLines.Points(lines[cur].Pts).Count < 2)
            {
                if (hint != null) { hint.Text = Loc.T("Draw a line first (Draw on the pad), then add nodes to it"); FitHint(); }
                return;
            }
            // Adding nodes switches the lines on, and tells the host only when that changed
            // something.
            if (!chkOn.Checked) { syncing = true; try { chkOn.Checked = true; } finally { syncing = false; } changed(); }
            // Drawing is cancelled so that only one mode is active.
            Pad.CancelDrawing(); SetAdding(!adding);
        }
        internal void SetAdding(bool on)
        {
            adding = on;
            // showAdding stays null until Nodes is called.
            if (showAdding != null) showAdding(on);
            UpdateHint(); Pad.Invalidate();
            if (StateChanged != null) StateChanged();
        }

        // an added node turns a straight line (kind 0) into kind 1 and an arc (kind 3) into kind 2
        internal void NodeAddedToShape()
        {
            int k = Kind;
            if (k == 0 || k == 3)
            {
                bool s = syncing; syncing = true;
                // The kind is changed under syncing; Store then writes it into the line.
                try { cKind.SelectedIndex = k == 0 ? 1 : 2; } finally { syncing = s; }
                Store();
            }
        }

        // removes the selected node, or says why it cannot
        internal void DeleteNode()
        {
            // When the pad does not delete, the hint explains: with a node selected the two-node
            // minimum applies, and with none selected it asks for a pick.
            if (!Pad.DeleteSelected() && hint != null)
            {
                hint.Text = Pad.Selected >= 0
                    ? Loc.T("A line keeps at least 2 nodes: Clear the line removes it")
                    : Loc.T("Click a node on the pad first, then Delete selected node");
                FitHint();
            }
        }

        // the two node boxes show the selected node's position - hidden otherwise
        internal void UpdateNodeBoxes(bool values = true)
        {
            // Nothing happens before Nodes has supplied the boxes.
            if (nNodeX == null) return;
            int s = Pad.Selected;
            // A selection counts only while the lines are on and the index lies within Pad.Count.
            bool sel = chkOn.Checked && s >= 0 && s < Pad.Count;
            bool syncing0 = syncing; syncing = true;
            try
            {
                // With values false, as Sync passes, only visibility changes and the boxes keep
                // their numbers.
                if (sel && values) { Pt2 p = Pad.NodeMetres(s); Set(nNodeX, p.X); Set(nNodeY, p.Y); }
                vis(nNodeX, sel); vis(nNodeY, sel);
            }
            finally { syncing = syncing0; }
        }

        // a typed value moves the selected node, unless the host is restoring
        void NodeTyped()
        {
            // Ignores writes made by this class, and typing while no node is selected.
            if (syncing || Pad.Selected < 0) return;
            if (restoring != null && restoring()) return;
            Pad.MoveSelected((double)nNodeX.Value, (double)nNodeY.Value);
        }

        static void Set(NumericUpDown n, double v)
        {
            // Casting NaN or an out-of-range double to decimal throws, so the value falls back to
            // 0; it is then clamped, so 250 in a box with a maximum of 200 becomes 200.
            decimal d; try { d = (decimal)v; } catch { d = 0; }
            n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, d));
        }

        /// <summary>
        /// Leaves adding mode before drawing starts.
        /// </summary>
        internal void Draw() { if (adding) SetAdding(false); Pad.StartDrawing(); UpdateNodeBoxes(true); }

        // a picked shape switches the lines on and starts a new line of that shape
        // (an empty current line is drawn again instead)
        internal void DrawShape(int kind)
        {
            if (adding) SetAdding(false);
            if (!chkOn.Checked) { syncing = true; try { chkOn.Checked = true; } finally { syncing = false; } }
            // A current line with 2+ points gets a new line through Add, which starts drawing; an
            // empty current line is drawn again instead.
            if (ClosingLines.Points(lines[cur].Pts).Count >= 2) Add(); else Pad.StartDrawing();
            // The kind is set after Add because Add's Show writes the copied kind into the combo;
            // it is clamped, so 7 becomes 4.
            bool s = syncing; syncing = true; try { cKind.SelectedIndex = Math.Max(0, Math.Min(4, kind)); } finally { syncing = s; }
            Store(); RefreshList(); UpdateHint(); UpdateNodeBoxes(true); Pad.Invalidate(); changed();
        }

        // "New line" keeps its recipe - and an empty line is used instead of growing the list
        internal void NewLine() { if (adding) SetAdding(false); if (!chkOn.Checked) { syncing = true; try { chkOn.Checked = true; } finally { syncing = false; } } if (ClosingLines.Points(lines[cur].Pts).Count >= 2) Add(); else { Pad.CancelDrawing(); Pad.StartDrawing(); } UpdateHint(); UpdateNodeBoxes(true); Pad.Invalidate(); if (StateChanged != null) StateChanged(); changed(); }
        /// <summary>
        /// Ignores out-of-range indexes and the current one, and stores before switching.
        /// </summary>
        internal void Pick(int i) { if (i >= 0 && i < lines.Count && i != cur) { Store(); cur = i; Pad.CancelDrawing(); Show(); if (StateChanged != null) StateChanged(); } }
        /// <summary>
        /// Wraps from the last line back to 0; with a single line nothing happens.
        /// </summary>
        internal void PickNext() { if (lines.Count > 1) Pick((cur + 1) % lines.Count); }
        // removes the current line and refreshes the host's save state
        internal void DeleteLine() { Remove(); if (StateChanged != null) StateChanged(); }
        /// <summary>
        /// The new line takes the current line's kind, width and floor, but no points and no
        /// placement. It becomes current and drawing starts.
        /// </summary>
        internal void Add()
        {
            Store(); ClosingLine l = lines[cur];
            lines.Add(new ClosingLine { Kind = l.Kind, Width = l.Width, Floor = l.Floor });
            cur = lines.Count - 1; Show(); Pad.StartDrawing();
        }
        // the duplicate lands just to the side of its origin, so it never overlaps the line
        // it was copied from
        internal void Duplicate()
        {
            Store();
            ClosingLine c = lines[cur].Copy();
            // The offset is 6% of the width and at least 0.5: a width of 20 gives 1.2, a width of
            // 5 gives 0.5.
            c.MoveX += Math.Max(0.5, Metres.Width * 0.06);
            lines.Insert(cur + 1, c);
            cur++; Show(); changed();
        }
        internal void Remove()
        {
            Store();
            // The last line is never removed; it is replaced by an empty line that keeps its kind,
            // width and floor.
            if (lines.Count <= 1) { ClosingLine l = lines[0]; lines[0] = new ClosingLine { Kind = l.Kind, Width = l.Width, Floor = l.Floor }; }
            else { lines.RemoveAt(cur); cur = Math.Min(cur, lines.Count - 1); }
            Pad.CancelDrawing(); Show(); changed();
        }
        internal void Clear()
        {
            // Only the points are emptied; the placement and other settings stay.
            lines[cur].Pts = ""; Pad.CancelDrawing(); Pad.LineShown();
            if (adding) SetAdding(false);
            UpdateNodeBoxes(true); RefreshList(); UpdateHint(); changed();
        }
    }
}
