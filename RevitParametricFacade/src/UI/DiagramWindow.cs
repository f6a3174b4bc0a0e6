/*
 * A dialog that edits a DiagramPalette in place and pushes every change to a live view. There is
 * one swatch per colour key, a glass-transparency spinner, option checkboxes and a list of levels
 * to highlight. Each edit goes through Changed, which restarts a 350 ms timer. When the timer
 * ticks, RunLive copies the controls into P through collect and then calls Live. Undo snapshots
 * are P serialized to text. Restoring a snapshot copies its fields back into P, then fromPalette
 * resyncs the controls while the restoring flag stops new undo steps. Done saves P and closes with
 * OK; Cancel or Escape closes with Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;

using RevitParametricFacade.Core;
namespace RevitParametricFacade.UI
{
    /// <summary>Reproduce-a-diagram tool: live preview, every change appears in the 3D view right away.</summary>
    public class DiagramWindow : Form
    {
        /// <summary>
        /// The palette edited in place: every control reads from and writes into this one object,
        /// and Live receives it each time.
        /// </summary>
        public DiagramPalette P;
        List<Panel> swatches = new List<Panel>();
        /// <summary>
        /// Each key must exactly match a public string field on DiagramPalette, because Get and Set
        /// look the field up by reflection. A key's index is also the swatch's Tag.
        /// </summary>
        string[] keys = {"Background","Buildings","Floors","Highlight","Lines","Cut","Generic","Glass","Mullions","Doors","Windows","Furniture","Columns"};
        /// <summary>
        /// Display text for each swatch, parallel to keys by index, so both arrays must keep the
        /// same order and length.
        /// </summary>
        string[] labels = {"Background","Buildings","Floors","Highlighted floors","Lines","Section cut lines","Generic models","Glass","Mullions","Doors","Windows","Furniture","Columns"};
        Panel preview;
        /// <summary>
        /// Called by RunLive with P when the window is shown, on each timer tick and on Done. Any
        /// exception it throws is shown in the status label rather than passed on.
        /// </summary>
        public Action<DiagramPalette> Live;        // called on every change (debounced)
        /// <summary>
        /// Each change restarts this timer, so a burst of edits less than 350 ms apart ends in a
        /// single RunLive.
        /// </summary>
        System.Windows.Forms.Timer liveTimer = new System.Windows.Forms.Timer { Interval = 350 };
        /// <summary>
        /// Copies the non-colour controls into P. It stays null until late in the constructor,
        /// which is why RunLive checks it.
        /// </summary>
        Action collect;
        Label status;
        /// <summary>Element names for the "colour by type" override.</summary>
        public List<string[]> Types = new List<string[]>();
        /// <summary>Existing Revit materials for the "pick a material" menu: {name, category, hex colour}.</summary>
        public List<string[]> RevitMaterials = new List<string[]>();
        /// <summary>Builds a material name from a picture: returns {name, category, hex colour} or null.</summary>
        public Func<string, string[]> FromImage;
        UndoTrail undo;
        Action fromPalette;
        /// <summary>
        /// True while fromPalette writes a restored palette into the controls. The events those
        /// writes raise still call Changed, but record no new undo step.
        /// </summary>
        bool restoring;

        public DiagramWindow(List<KeyValuePair<string, double>> levels) : this(levels, null, null) { }
        public DiagramWindow(List<KeyValuePair<string, double>> levels, DiagramPalette init, string editing) : this(levels, init, editing, null) { }

        public DiagramWindow(List<KeyValuePair<string, double>> levels, DiagramPalette init, string editing, List<string[]> types)
        {
            // The default empty list is kept when no types are passed.
            if (types != null) Types = types;
            Theme.Hook(this);
            // With no initial palette, the stored one is loaded.
            P = init ?? DiagramPalette.Load();
            Text = "Pelvatra - Diagram View"; StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowIcon = false;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.FromArgb(250,249,245);
            KeyPreview = true;

            Font = new Font("Segoe UI", 9f);
            var tableMain = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(HiDpi.P(18), HiDpi.P(12), HiDpi.P(18), HiDpi.P(10)), AutoSize = true };
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(392)));
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(250)));
            var title = new Label { Text = "Diagram View", Font = new Font("Georgia", 14f), AutoSize = true, Margin = new Padding(0, 0, 0, HiDpi.P(1)) };
            var hint = new Label { Text = (editing != null ? Loc.T("Editing") + " \"" + editing + "\"  ·  " : "") + Loc.T("Every change shows in the 3D view right away: look, change, then Done."), AutoSize = true, MaximumSize = new Size(HiDpi.P(600), 0), ForeColor = Color.FromArgb(122,118,108), Font = new Font("Segoe UI", 8.5f), Margin = new Padding(0, 0, 0, HiDpi.P(6)) };
            tableMain.Controls.Add(title); tableMain.SetColumnSpan(title, 2);
            tableMain.Controls.Add(hint); tableMain.SetColumnSpan(hint, 2);

            var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
            var style = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = HiDpi.P(380), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 0, HiDpi.P(6)), MaxDropDownItems = 24 };
            style.Items.AddRange(DiagramPalette.Names);
            style.Items.Add(Loc.T("Custom (my colours)"));
            left.Controls.Add(style);
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(190)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(190)));
            var gh = new Font("Segoe UI", 8.5f);
            grid.Controls.Add(new Label { Text = Loc.T("Colours"), AutoSize = true, ForeColor = Color.FromArgb(122,118,108), Font = gh }, 0, 0);
            grid.Controls.Add(new Label { Text = Loc.T("Elements"), AutoSize = true, ForeColor = Color.FromArgb(122,118,108), Font = gh }, 1, 0);
            // One swatch per key. The first six go in the left column at rows 1–6 and the rest in
            // the right column; for example i = 8 gives column 1, row 3. Row 0 holds the headers.
            for (int i = 0; i < keys.Length; i++)
            {
                var cell = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, HiDpi.P(3), 0, 0) };
                // Tag carries the key index that both the mouse handler and the paint handler read
                // back.
                var sw = new Panel { Size = new Size(HiDpi.P(34), HiDpi.P(20)), BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand, Tag = i, Margin = new Padding(0, 0, HiDpi.P(8), 0) };
                sw.MouseUp += delegate(object o, MouseEventArgs e)
                {
                    int k = (int)((Panel)o).Tag; var me = (Panel)o;
                    Action pick = delegate {
                        var cd = new ColorDialog { Color = me.BackColor, FullOpen = true };
                        // Picking a colour writes its hex into the field and clears any material
                        // on that slot so the colour itself shows. It then selects the last combo
                        // item, the Custom entry.
                        using (cd) if (cd.ShowDialog(this) == DialogResult.OK) { Set(k, cd.Color); P.SetMaterial(keys[k], null); style.SelectedIndex = style.Items.Count - 1; Repaint(); Changed(); }
                    };
                    // background, lines and cut lines only take a colour
                    if (k == 0 || k == 5 || k == 4) { pick(); return; }
                    // Every other slot opens a menu under the swatch; its done callback repaints
                    // and reports the change.
                    SlotMenu(keys[k], pick, delegate { Repaint(); Changed(); }).Show(me, new Point(0, me.Height));
                };
                sw.Paint += delegate(object o, PaintEventArgs e)
                {
                    // Overlays the material mark when the slot carries a material.
                    SwatchMark(e.Graphics, (Panel)o, P.MaterialOf(keys[(int)((Panel)o).Tag]));
                };
                swatches.Add(sw);
                cell.Controls.Add(sw);
                cell.Controls.Add(new Label { Text = Loc.T(labels[i]), AutoSize = true, Font = gh, Margin = new Padding(0, HiDpi.P(2), 0, 0) });
                grid.Controls.Add(cell, i >= 6 ? 1 : 0, i < 6 ? 1 + i : 1 + (i - 6));
            }
            left.Controls.Add(grid);
            // glass transparency
            var gl = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, HiDpi.P(6), 0, 0) };
            // The stored value is clamped to 0–100 first, because a value outside the spinner's
            // range would throw on assignment.
            var nGlass = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 5, Value = Math.Max(0, Math.Min(100, P.GlassTransparency)), Width = HiDpi.P(52), Margin = new Padding(0, 0, HiDpi.P(8), 0) };
            gl.Controls.Add(nGlass);
            gl.Controls.Add(new Label { Text = Loc.T("Glass transparency (%)"), AutoSize = true, Font = gh, Margin = new Padding(0, HiDpi.P(3), 0, 0) });
            left.Controls.Add(gl);
            // flat look + legend
            var flat = new CheckBox { Text = Loc.T("Exact flat colours"), AutoSize = true, Checked = P.Flat, Font = gh };
            var legend = new CheckBox { Text = Loc.T("Legend of the levels"), AutoSize = true, Checked = P.Legend, Font = gh };
            // how the diagram's own layers look: levels, grids, section box
            var hide = new CheckBox { Text = Loc.T("Hide levels, grids, box"), AutoSize = true, Checked = P.HideAnnotations, Font = gh };
            var dw = new CheckBox { Text = Loc.T("Ground in highlight colour"), AutoSize = true, Checked = P.GroundHighlight, Font = gh };
            var pair = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, HiDpi.P(6), 0, 0) };
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(190)));
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, HiDpi.P(190)));
            foreach (var cb in new CheckBox[] { flat, legend, hide }) { cb.Margin = new Padding(0, HiDpi.P(2), 0, 0); pair.Controls.Add(cb); }
            left.Controls.Add(pair);
            // colour by type: floor/wall/any-family tints, scoped per type
            var byType = new PillButton { Text = "◧  " + Loc.T("Colour by type (floors, walls, any family)..."), Size = new Size(HiDpi.P(380), HiDpi.P(32)), Fill = BackColor, TextColor = Color.FromArgb(24,24,22), Border = Color.FromArgb(184,151,95), Margin = new Padding(0, HiDpi.P(8), 0, 0) };
            // Adds the number of type-colour entries to the button text, and only when there is at
            // least one.
            Action byTypeText = delegate {
                int count = P.TypeColors.Count;
                byType.Text = "◧  " + Loc.T("Colour by type (floors, walls, any family)...") + (count > 0 ? "   ·  " + count : "");
                byType.Invalidate();
            };
            byType.Click += delegate
            {
                // The callback refreshes the count and triggers a live update on each change; the
                // text is refreshed again after Run returns.
                TypeColorsWindow.Run(this, Types, P, delegate { byTypeText(); Changed(); });
                byTypeText();
            };
            byTypeText();
            left.Controls.Add(byType);
            tableMain.Controls.Add(left);

            var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(HiDpi.P(8), 0, 0, 0) };
            right.Controls.Add(new Label { Text = Loc.T("Highlight the floors of"), AutoSize = true, ForeColor = Color.FromArgb(122,118,108), Font = gh });
            var list = new CheckedListBox { Width = HiDpi.P(240), Height = HiDpi.P(176), CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, Font = gh };
            // Each item shows the level name and its signed elevation to two decimals, e.g. 3.5
            // gives "(+3.50)". It starts checked if P already highlights it. Item order matches
            // levels, which collect and fromPalette rely on by index.
            foreach (var lv in levels) list.Items.Add(lv.Key + "   (" + (lv.Value >= 0 ? "+" : "") + lv.Value.ToString("0.00") + ")", P.Levels.Contains(lv.Key));
            right.Controls.Add(list);
            preview = new Panel { Size = new Size(HiDpi.P(240), HiDpi.P(84)), Margin = new Padding(0, HiDpi.P(8), 0, 0) };
            preview.Paint += delegate(object o, PaintEventArgs e) { DrawPreview(e.Graphics, preview.ClientSize); };
            right.Controls.Add(preview);
            tableMain.Controls.Add(right);

            // bottom buttons
            var bottom = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, HiDpi.P(14), 0, 0) };
            var ok = new PillButton { Text = Loc.T("Done"), Size = new Size(HiDpi.P(120), HiDpi.P(36)), Fill = Color.FromArgb(24,24,22), TextColor = Color.FromArgb(244,239,230) };
            var cancel = new PillButton { Text = Loc.T("Cancel (undo all)"), Size = new Size(HiDpi.P(140), HiDpi.P(36)), Fill = BackColor, TextColor = Color.FromArgb(24,24,22), Border = Color.FromArgb(226,223,214), Margin = new Padding(0, 0, HiDpi.P(10), 0) };
            status = new Label { AutoSize = true, ForeColor = Color.FromArgb(56,178,164), Margin = new Padding(0, HiDpi.P(12), HiDpi.P(16), 0) };
            bottom.Controls.Add(ok); bottom.Controls.Add(cancel); bottom.Controls.Add(status);
            tableMain.Controls.Add(bottom);
            tableMain.SetColumnSpan(bottom, 2);
            Controls.Add(tableMain);
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // setup: try to identify which preset matches the palette
            int match = -1;
            // Only Background, Highlight and Buildings are compared, and the first matching preset
            // wins. With no match the Custom entry is selected.
            for (int i = 0; i < DiagramPalette.Names.Length; i++)
            {
                if (match >= 0) break;
                var q = DiagramPalette.Preset(i);
                if (q.Background == P.Background && q.Highlight == P.Highlight && q.Buildings == P.Buildings) match = i;
            }
            // The index is set before the handler below is attached, so opening the window never
            // overwrites P with a preset.
            style.SelectedIndex = match >= 0 ? match : style.Items.Count - 1;
            // Choosing a preset copies its colour fields into P; fields not listed here, such as
            // glass transparency and the checkboxes, are left alone. The Custom entry's index
            // equals Names.Length, so choosing it changes nothing.
            style.SelectedIndexChanged += delegate { if (style.SelectedIndex >= 0 && style.SelectedIndex < DiagramPalette.Names.Length) {
                var q = DiagramPalette.Preset(style.SelectedIndex); P.Background=q.Background; P.Buildings=q.Buildings; P.Floors=q.Floors; P.Highlight=q.Highlight; P.Lines=q.Lines; P.Cut=q.Cut; P.CutFill=q.CutFill; P.Text=q.Text; P.Muted=q.Muted; P.Generic=q.Generic; P.Glass=q.Glass; P.Mullions=q.Mullions; P.Doors=q.Doors; P.Windows=q.Windows; P.Furniture=q.Furniture; P.Columns=q.Columns; P.Topography=q.Topography; P.Land=q.Land; P.Streets=q.Streets; P.Footpaths=q.Footpaths; P.Water=q.Water; P.Context=q.Context; Repaint(); Changed(); } };

            // GroundHighlight is always reset to false here. The highlighted levels are rebuilt
            // from the checked list items by index into levels.
            collect = delegate
            { P.GlassTransparency = (int)nGlass.Value; P.Flat = flat.Checked; P.Legend = legend.Checked; P.HideAnnotations = hide.Checked; P.GroundHighlight = false; P.Levels.Clear();
              for (int i = 0; i < list.Items.Count; i++) if (list.GetItemChecked(i)) P.Levels.Add(levels[i].Key); };

            // bring the controls back in line with the palette when it is restored wholesale
            fromPalette = delegate {
                // The flag is cleared in finally so an exception while setting controls cannot
                // leave undo tracking off.
                restoring = true;
                try {
                    nGlass.Value = Math.Max(nGlass.Minimum, Math.Min(nGlass.Maximum, P.GlassTransparency));
                    flat.Checked = P.Flat; legend.Checked = P.Legend; hide.Checked = P.HideAnnotations;
                    for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, P.Levels.Contains(levels[i].Key));
                } finally { restoring = false; }
                Repaint();
            };

            // The snapshot runs collect first so the serialized text includes current control
            // values not yet pushed into P.
            undo = new UndoTrail(delegate { collect(); return SettingsStore.Serialize(P); }, delegate(string st) {
                DiagramPalette q = SettingsStore.Deserialize<DiagramPalette>(st);
                // Restore copies every public instance field from the deserialized copy into the
                // existing P, so any holder of P sees the change, and skips fields that fail. It
                // then resyncs the controls and restarts the timer so the view follows.
                if (q != null) { foreach (System.Reflection.FieldInfo f in typeof(DiagramPalette).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) { try { f.SetValue(P, f.GetValue(q)); } catch {} } fromPalette(); liveTimer.Stop(); liveTimer.Start(); } });

            // The undo trail is reset once the window is shown, after all setup in the constructor
            // has run.
            Shown += delegate { undo.Reset(); };
            foreach (var cb in new CheckBox[] { flat, legend, hide })
                cb.CheckedChanged += delegate { Changed(); };
            nGlass.ValueChanged += delegate { Changed(); };
            // ItemCheck fires before the item's checked state changes, so Changed is deferred
            // through BeginInvoke; collect then sees the new state.
            list.ItemCheck += delegate { BeginInvoke((Action)Changed); };

            // live preview (debounced)
            liveTimer.Tick += delegate { liveTimer.Stop(); RunLive(); };

            Shown += delegate
            {
                // place the window at the right edge of the screen, vertically centred
                try
                {
                    // Uses the screen under the cursor, 16 px from the right edge and centred
                    // vertically, clamped to the working area. For example, a 0–1920 wide area and
                    // a 700 px window give x = 1204. Failures are ignored and the window stays
                    // where it is.
                    var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                    Location = new Point(Math.Max(wa.Left, wa.Right - Width - 16), Math.Max(wa.Top, wa.Top + (wa.Height - Height) / 2));
                }
                catch { }
                // Pushes the starting palette to the view as soon as the window appears.
                RunLive();
            };
            Repaint();
            Shown += delegate { Repaint(); };

            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            KeyDown += delegate(object o, KeyEventArgs e){ if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            // A pending tick is cancelled so that Live runs once, synchronously, before the
            // palette is saved and the window closes.
            ok.Click += delegate { liveTimer.Stop(); collect(); RunLive(); P.Save(); DialogResult = DialogResult.OK; Close(); };
            FormClosed += delegate { liveTimer.Stop(); };
        }


        /// <summary>
        /// Restarts the debounce timer and shows a pending status. Unless a restore is in progress
        /// or undo is not built yet, undo.Track is queued with BeginInvoke so it runs after the
        /// current event finishes. Errors from BeginInvoke, such as a missing window handle, are
        /// swallowed.
        /// </summary>
        void Changed() { liveTimer.Stop(); liveTimer.Start(); if (status != null) status.Text = Loc.T("updating the view..."); if (restoring || undo == null) return; try { BeginInvoke((Action)delegate { undo.Track(); }); } catch {} }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Undo keys are taken by the window unless focus is in a text box, which keeps its own
            // text undo. The spinner's inner edit box, whose parent is an UpDownBase, still counts
            // for window undo.
            if (!(ActiveControl is TextBoxBase) || ActiveControl.Parent is UpDownBase)
            {
                if (undo != null)
                {
                    // Returning true consumes the keystroke so no control handles it as well.
                    if (keyData == (Keys.Control | Keys.Z)) { undo.Back(); return true; }
                    if (keyData == (Keys.Control | Keys.Y) || keyData == (Keys.Control | Keys.Shift | Keys.Z)) { undo.Forward(); return true; }
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void RunLive()
        {
            if (collect != null) collect();               // push the form into the palette
            // With no Live callback there is nothing to update, so the status is just cleared.
            if (Live == null) { if (status != null) status.Text = ""; return; }
            // The previous cursor is restored in finally, even when Live throws.
            Cursor prev = Cursor; Cursor = Cursors.WaitCursor;
            try { Live(P); if (status != null) status.Text = "✓  " + Loc.T("the view is updated"); }
            catch (Exception ex) { if (status != null) status.Text = "⚠  " + ex.Message; }
            finally { Cursor = prev; }
        }

        /// <summary>
        /// Gives the hex shown for slot k. If a material is assigned and found by name in
        /// RevitMaterials, its colour (entry 2) is used. Otherwise, including when the name is not
        /// in the list, it uses the palette field named by keys[k].
        /// </summary>
        string Get(int k) { string m = P.MaterialOf(keys[k]); if (m != null) { string[] mm = RevitMaterials.Find(delegate(string[] x) { return x[0] == m; }); if (mm != null) return mm[2]; } return (string)typeof(DiagramPalette).GetField(keys[k]).GetValue(P); }
        /// <summary>
        /// Builds the slot menu: colour, existing material, material from an image, and clear
        /// material. Each material change calls done so the caller can repaint and report the
        /// change.
        /// </summary>
        public ContextMenuStrip SlotMenu(string key, Action pickColour, Action done)
        {
            var m = new ContextMenuStrip();
            m.Items.Add(Loc.T("Colour..."), null, delegate { pickColour(); });
            m.Items.Add(Loc.T("Revit material (its hatch and colour)..."), null, delegate {
                string name = MaterialPicker.Pick(this, RevitMaterials);
                if (name != null) { P.SetMaterial(key, name); done(); }
            });
            m.Items.Add(Loc.T("Material from a picture on this computer..."), null, delegate
            {
                // Does nothing when no image handler is set.
                if (FromImage == null) return;
                using (var f = new OpenFileDialog())
                {
                    f.Title = Loc.T("A picture of the material");
                    f.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        var mat = FromImage(f.FileName);
                        // Any entry with the same name is replaced and the new one placed first,
                        // so Get finds its colour; only then is it assigned to the slot.
                        if (mat != null) { RevitMaterials.RemoveAll(delegate(string[] x) { return x[0] == mat[0]; }); RevitMaterials.Insert(0, mat); P.SetMaterial(key, mat[0]); done(); }
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pelvatra"); }
                }
            });
            // Disabled when the slot has no material to remove.
            m.Items.Add(Loc.T("No material (colour only)"), null, delegate { P.SetMaterial(key, null); done(); }).Enabled = P.MaterialOf(key) != null;
            return m;
        }

        /// <summary>A small mark on a swatch that carries a Revit material.</summary>
        public static void SwatchMark(Graphics g, Control sw, string material)
        {
            // Without a material nothing is drawn. Otherwise a dark translucent square with an "M"
            // marks the swatch's top-left corner.
            if (material == null) return;
            using (var back = new SolidBrush(Color.FromArgb(200, 20, 20, 20))) g.FillRectangle(back, 0, 0, HiDpi.P(12f), HiDpi.P(12f));
            using (var f = new Font("Segoe UI", 6.5f, FontStyle.Bold)) g.DrawString("M", f, Brushes.White, 0f, -1f);
        }
        /// <summary>
        /// Stores the colour as a hex string via DiagramPalette.H in the field named by keys[k].
        /// </summary>
        void Set(int k, Color c) { typeof(DiagramPalette).GetField(keys[k]).SetValue(P, DiagramPalette.H(c)); }

        void Repaint()
        {
            // Uses Get, so a slot with a known material shows that material's colour rather than
            // the stored field.
            for (int i = 0; i < swatches.Count; i++) swatches[i].BackColor = DiagramPalette.C(Get(i));
            if (preview != null) preview.Invalidate();
        }

        // a little preview: view background, a building, 5 floors (2 highlighted) with cut lines, and a small legend
        void DrawPreview(Graphics g, Size s)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(DiagramPalette.C(P.Background));
            var bld = DiagramPalette.C(P.Buildings); var fl = DiagramPalette.C(P.Floors); var hl = DiagramPalette.C(P.Highlight); var cut = DiagramPalette.C(P.Cut);
            // All geometry scales with the panel. For a 240×84 client area: x0 = 43.2, y0 = 72.24,
            // w = 120, dx = 13.44, dy = 12.6.
            float x0 = s.Width * 0.18f, y0 = s.Height * 0.86f, w = s.Width * 0.50f, dx = s.Height * 0.16f, dy = s.Height * 0.15f;
            using (var b = new SolidBrush(bld)) g.FillRectangle(b, s.Width * 0.62f, s.Height * 0.12f, s.Width * 0.12f, s.Height * 0.74f);
            for (int i = 0; i < 5; i++)
            {
                float yy = y0 - i * dy;
                // A parallelogram whose back edge is shifted dx right and dx up from the front
                // edge, drawing an oblique floor slab.
                var pts = new PointF[] { new PointF(x0, yy), new PointF(x0 + w, yy), new PointF(x0 + w + dx, yy - dx), new PointF(x0 + dx, yy - dx) };
                // Floors 1 and 3 use the highlight colour; the legend below uses the same rule.
                using (var b = new SolidBrush(i == 1 || i == 3 ? hl : fl)) g.FillPolygon(b, pts);
                // The cut line sits 2 px below each slab's front edge.
                using (var p = new Pen(cut, 1.4f)) g.DrawLine(p, x0, yy + 2, x0 + w, yy + 2);
            }
            using (var f = new Font("Segoe UI", 7.5f))
            using (var tb = new SolidBrush(DiagramPalette.C(P.Text)))
            {
                for (int i = 0; i < 5; i++)
                {
                    // Each legend entry is aligned halfway up its slab's depth.
                    float yy = y0 - i * dy - dx / 2;
                    using (var sq = new SolidBrush(i == 1 || i == 3 ? hl : fl)) g.FillRectangle(sq, s.Width * 0.80f, yy, 7, 7);
                    g.DrawString(i.ToString(), f, tb, s.Width * 0.80f + 10, yy - 3);
                }
            }
        }
    }
}
