/*
 * Shows a bill of quantities report as an editable Windows Forms grid, grouped into bills with a
 * header row and a total row for each, and exports it to Excel, CSV or PDF. Grid rows carry their
 * model object in Tag: a Core.BoqRow for a data row, a BillHead for a header and a BillTotal for a
 * total. Edits pass through OnCell into the rows of rep.Pool. Structural changes call
 * rep.Rebuild() and then Fill() to redraw from rep.Rows, while money-only changes call
 * RefreshMoney(). The filling flag mutes the change handlers while the code writes cells itself.
 * After each user change UndoTrail.Track() records a Snapshot string, which Restore parses back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Core = RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // Bill of Quantities result window: settings bar, editable position grid with
    // a totals row, and CSV / Excel export.
    public class BoqDialog : Form
    {
        /// <summary>
        /// Built-in column indices. The constructor adds the columns in exactly this order, so each
        /// constant equals the column's Index. DisplayIndex is separate and changes when the user
        /// drags a column, so code that means a column always goes through Index.
        /// </summary>
        private const int CItem = 0, CBill = 1, CDesc = 2, CCount = 3, CUnit = 4, CNet = 5, CWaste = 6, CQty = 7, CRate = 8, CAmount = 9;
        /// <summary>
        /// Custom columns are rebuilt by ExtraColumns at indices CBase + k, where k is the name's
        /// position in rep.ExtraCols. Every column below CBase is one of the ten built-ins above.
        /// </summary>
        private const int CBase = 10;                                // built-in column count; custom columns start here

        /// <summary>
        /// The report shown. Grid rows hold references to its rows through Tag, and every edit
        /// writes straight back into those objects.
        /// </summary>
        private readonly Core.BoqReport rep;
        /// <summary>
        /// Manual mode also hides the Standard selector and the Count column, skips the rate
        /// library and makes "+ Add item" add a plain row directly.
        /// </summary>
        private readonly bool manual;                  // manual bill of quantities (no model)
        private DataGridView grid;
        private Label lblTotal, lblSum, lblInfo;
        private ComboBox tCurrency;
        private ComboBox cStandard;                    // quantity measurement standard
        /// <summary>
        /// Raised while the code itself writes cells or sets combo values, so OnCell, the Standard
        /// handler and ColumnDisplayIndexChanged ignore those writes. Every path that raises it
        /// lowers it again before returning.
        /// </summary>
        private bool filling;
        private UndoTrail undo;                        // ctrl+z
        /// <summary>
        /// Count returned by Core.BoqRates.Apply in model mode. UpdateInfo adds a second info line
        /// when it is above zero.
        /// </summary>
        private int fromLibrary;                       // rates filled from the price library
        private Control hdr, cmd, divider, tbar;       // parts removed in table view
        private Button bTable;
        private bool tableOnly;                        // table-only view (focus / full screen)
        /// <summary>
        /// Window state when table view was entered. Leaving table view restores Normal only if the
        /// window was not already maximized before.
        /// </summary>
        private FormWindowState stateBefore;
        /// <summary>
        /// Each DisplayIndex assignment in ApplyOrder raises ColumnDisplayIndexChanged. Without
        /// this flag, SaveOrder would overwrite rep.ColumnOrder while it is still being applied.
        /// </summary>
        private bool ordering;                         // suppress saving the column order while it is applied

        /// <summary>
        /// Toggles table-only view. It hides the header, the settings bar and the divider, adds
        /// right padding to the toolbar and maximizes the window. On the way back it un-maximizes
        /// only when the window was not maximized before entering, so a user who had maximized
        /// keeps that state.
        /// </summary>
        private void TableView()
        {
            tableOnly = !tableOnly;
            // Layout is suspended so the visibility, padding and state changes settle in one pass
            // when ResumeLayout(true) runs.
            SuspendLayout();
            hdr.Visible = cmd.Visible = divider.Visible = !tableOnly;
            if (tbar != null) tbar.Padding = new Padding(0, 0, tableOnly ? HiDpi.P(130) : 0, HiDpi.P(6));
            if (tableOnly)
            {
                stateBefore = WindowState;
                // Maximizes through MaxWindow so the window fills the monitor it is on.
                if (WindowState != FormWindowState.Maximized) MaxWindow();
            }
            else if (stateBefore != FormWindowState.Maximized && WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Normal;
            }
            // Relabels the toolbar button, which Toolbar stored in bTable.
            if (bTable != null) bTable.Text = tableOnly ? "⤡ " + Loc.T("Exit table view") : "⛶ " + Loc.T("Table view");
            ResumeLayout(true);
            // Focus goes back to the grid so the keyboard shortcuts in ProcessCmdKey and KeyDown
            // keep acting on the table after a button click.
            grid.Focus();
        }

        // Maximize on the screen the window is actually on.
        private void MaxWindow()
        {
            try
            {
                // Uses reflection to write Form's non-public MaximizedBounds with the working area
                // of the screen that holds this window's handle. If the property cannot be found
                // or set, the empty catch lets the window maximize with default bounds.
                typeof(Form).GetProperty("MaximizedBounds",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(this, Screen.FromHandle(Handle).WorkingArea, null);
            }
            catch { }
            WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Model-based bill (manual = false).
        /// </summary>
        public BoqDialog(Core.BoqReport report) : this(report, false) { }

        /// <summary>
        /// Loaded when the field is initialized, before the constructor body runs, so the
        /// constructor can hand it to rep.Style. OpenStyle may later swap this reference for a
        /// clone.
        /// </summary>
        private Core.BoqStyle style = Core.BoqStyle.Load();

        /// <summary>
        /// Order matters here. The report is wired up, its pool seeded, rates applied and rows
        /// rebuilt first. The UI is then built from top to bottom, styled and filled. The undo
        /// trail comes last, so the handlers' undo != null checks keep construction out of the
        /// history.
        /// </summary>
        public BoqDialog(Core.BoqReport report, bool manual)
        {
            // Loc.Apply runs once the window is shown, when every control created below exists.
            Shown += (a, b) => Loc.Apply(this);
            rep = report;
            rep.Style = style;
            // rep.Settings is loaded fresh here, and later handlers save it back after each
            // change.
            rep.FromModel = !manual;                   // linkable to the model's elements
            rep.Settings = Core.BoqSettings.Load();
            this.manual = manual;
            // Snapshot, Restore and all row editing work on rep.Pool. An empty pool is therefore
            // seeded from the rows already built, so the grid and the history see the same row
            // objects.
            if (rep.Pool.Count == 0 && rep.Rows.Count > 0) rep.Pool.AddRange(rep.Rows);
            if (manual && rep.Pool.Count == 0)
                for (int i = 0; i < 3; i++) rep.AddManual("");     // start with a few empty rows
            // Rates are filled from the library only for a model-based bill. The count is kept for
            // the info line.
            if (!manual) fromLibrary = Core.BoqRates.Apply(rep.Pool);
            // rep.Rows is what Fill draws. It is derived from Pool and Settings, so it must be
            // rebuilt before any display.
            rep.Rebuild();
            Text = "Pelvatra - Bill of Quantities";
            BackColor = Bg;
            ForeColor = Ink;
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            UiFit.Apply(this, HiDpi.P(1280), HiDpi.P(800));
            HiDpi.FitOnLoad(this);
            ShowIcon = false;
            KeyPreview = true;
            MinimizeBox = true;
            MaximizeBox = true;            // the table can be very wide - allow a full-screen view
            ShowInTaskbar = true;

            // -- header ---------------------------------------------------------
            var top = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Bg };
            hdr = top;
            var logo = new PictureBox { Size = new Size(160, 40), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(18, 11), BackColor = Bg };
            try
            {
                // Loads the header image from an embedded resource. If it is missing or
                // unreadable, the picture box simply stays empty.
                var s = typeof(BoqDialog).Assembly.GetManifestResourceStream("Pelvatra.header.png");
                if (s != null) logo.Image = Image.FromStream(s);
            }
            catch { }
            top.Controls.Add(logo);
            var sep = new Panel { BackColor = LineC, Size = new Size(1, 34), Location = new Point(192, 14) };
            top.Controls.Add(sep);
            var title = new Label { Text = "Bill of Quantities", Font = new Font("Georgia", 15f), AutoSize = true, Location = new Point(206, 8), UseMnemonic = false };
            top.Controls.Add(title);
            lblInfo = new Label { ForeColor = Muted, AutoSize = false, AutoEllipsis = true, Size = new Size(600, 18), Location = new Point(208, 38), UseMnemonic = false };
            top.Controls.Add(lblInfo);
            // The info label follows the header width, keeping 130 scaled pixels free at the right
            // and never shrinking below 120.
            top.Resize += (a, b) => lblInfo.Width = Math.Max(HiDpi.P(120), top.Width - lblInfo.Left - HiDpi.P(130));
            // Called only now because UpdateInfo returns early while lblInfo is null.
            UpdateInfo();

            // -- settings bar ---------------------------------------------------
            var cmd = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                BackColor = Bg,
                Padding = new Padding(14, 2, 14, 8)
            };
            // Kept in a field so TableView can hide the settings bar. The local of the same name
            // shadows the field inside this constructor.
            this.cmd = cmd;
            // Builds the muted caption labels. UseMnemonic = false keeps an '&' in the text
            // literal instead of making it an access key.
            Func<string, Label> lbl = txt => new Label { Text = txt, ForeColor = Muted, AutoSize = true, Margin = new Padding(4, 8, 6, 0), UseMnemonic = false };

            // Created in both modes because Restore sets its SelectedIndex, but added to the bar
            // only for a model-based bill.
            cStandard = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 16, 4) };
            foreach (var s in Core.BoqStandards.Names) cStandard.Items.Add(s);
            // Clamps the saved standard into the list. With three names, a saved 7 selects index 2
            // and a saved -1 selects 0.
            cStandard.SelectedIndex = Math.Max(0, Math.Min(Core.BoqStandards.Names.Length - 1, rep.Settings.Standard));
            if (!manual)
            {
                cmd.Controls.Add(lbl("Standard"));
                cmd.Controls.Add(cStandard);
            }

            // An editable drop-down, so a typed code that is not in Core.Currencies.All is
            // accepted as well.
            tCurrency = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 16, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 16, 4) };
            cmd.Controls.Add(lbl("Currency"));
            cmd.Controls.Add(tCurrency);

            // Pill factory: the gold variant has white text and no border, the plain one has ink
            // text and a line-colour border.
            Func<string, int, bool, PillButton> pill = (txt, w, gold) => new PillButton
            {
                Text = txt,
                Size = new Size(w, 30),
                Fill = gold ? Gold : Bg,
                TextColor = gold ? Color.White : Ink,
                Border = gold ? Color.Empty : LineC,
                Font = new Font("Segoe UI Semibold", 9f),
                Margin = new Padding(0, 3, 8, 3)
            };
            var bAi = pill("✦  Describe the project (AI)", 210, true);
            var bOpt = pill("Summary and measurement", 180, false);
            var bStyle = pill("Table style", 100, false);
            // After the AI window reports a change, rep may carry a new currency and new rows. The
            // currency box is set to the matching "code name" entry, which also raises its
            // TextChanged handler. The table is then rebuilt and redrawn, and one undo step is
            // recorded.
            bAi.Click += (a, b) =>
            {
                if (BoqAiWindow.Run(this, rep))
                {
                    string match = rep.Currency;
                    foreach (var c in Core.Currencies.All)
                        if (c.StartsWith(rep.Currency + " ")) { match = c; break; }
                    if (tCurrency.Text != match) tCurrency.Text = match;
                    rep.Rebuild();
                    Fill();
                    UpdateInfo();
                    RefreshMoney();
                    if (undo != null) undo.Track();
                }
            };
            cmd.Controls.Add(bAi);
            // The label reflects whether Core.BoqLogo.Has at the moment the window opens.
            var blogo = pill(Core.BoqLogo.Has ? "✓  Your logo" : "Your logo", 110, false);
            new ToolTip().SetToolTip(blogo, Loc.T("Put your company logo on the exported PDF and Excel instead of the Pelvatra logo."));
            blogo.Click += (a, b) =>
            {
                // The menu is built fresh on each click, so the Remove item's Enabled state
                // follows the current Core.BoqLogo.Has.
                var menu = new ContextMenuStrip();
                menu.Items.Add(Loc.T("Choose your logo (PNG, JPG)..."), null, (d, e) =>
                {
                    using (var dlg = new OpenFileDialog { Title = Loc.T("Your logo"), Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        try
                        {
                            // If Set throws for an unreadable image, the catch below shows the
                            // message and the button text stays unchanged.
                            Core.BoqLogo.Set(dlg.FileName);
                            blogo.Text = "✓  " + Loc.T("Your logo");
                            blogo.Invalidate();
                            MessageBox.Show(this, Loc.T("Your logo is set: the exported PDF and Excel show it instead of the Pelvatra logo, at full quality."), "Pelvatra");
                        }
                        catch (Exception ex) { MessageBox.Show(this, Loc.T("This image could not be read:") + " " + ex.Message, "Pelvatra"); }
                    }
                });
                menu.Items.Add(Loc.T("Remove your logo (back to the Pelvatra logo)"), null, (d, e) =>
                {
                    Core.BoqLogo.Remove();
                    blogo.Text = Loc.T("Your logo");
                    blogo.Invalidate();
                }).Enabled = Core.BoqLogo.Has;
                menu.Show(blogo, new Point(0, blogo.Height));
            };
            cmd.Controls.Add(bOpt);
            cmd.Controls.Add(bStyle);
            cmd.Controls.Add(blogo);
            bStyle.Click += (a, b) => OpenStyle();
            bOpt.Click += (a, b) => OpenOptions();
            // A standard change is saved to the settings at once. Measurement rules decide which
            // rows exist, so the bill is rebuilt and redrawn. Restore sets SelectedIndex under
            // filling, so it returns early here and does not record a new undo step.
            cStandard.SelectedIndexChanged += (a, b) =>
            {
                if (filling) return;
                rep.Settings.Standard = cStandard.SelectedIndex;
                rep.Settings.Save();
                rep.Rebuild();
                Fill();
                UpdateInfo();
                if (undo != null) undo.Track();
            };
            tCurrency.Items.AddRange(Core.Currencies.All);
            // The model's code as a "code  name" pair: match it for display only,
            // and read back just the first word so saved text is unchanged.
            string shown = rep.Currency;
            foreach (var c in Core.Currencies.All)
                if (c.StartsWith(rep.Currency + " ")) { shown = c; break; }
            tCurrency.Text = shown;
            // Keeps only the code before the first space of the trimmed text. "EUR Euro" and " EUR
            // " both become "EUR", and a text with no space is kept whole. This handler is not
            // guarded by filling, so code that sets the text also refreshes the money figures
            // through it.
            tCurrency.TextChanged += (a, b) =>
            {
                string t = tCurrency.Text.Trim();
                int sp = t.IndexOf(' ');
                rep.Currency = sp > 0 ? t.Substring(0, sp) : t;
                UpdateTotal();
                RefreshMoney();
            };

            // -- bottom: totals + export ----------------------------------------
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = LineC };
            this.divider = divider;
            // Holds the totals labels and the action buttons. Their positions are set in its
            // Resize handler.
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Bg };
            var fline = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = LineC };
            footer.Controls.Add(fline);
            lblTotal = new Label { Font = new Font("Georgia", 14f), AutoSize = false, AutoEllipsis = true, Location = new Point(18, 9), Size = new Size(500, 28), UseMnemonic = false };
            lblSum = new Label { ForeColor = Muted, AutoSize = false, AutoEllipsis = true, Location = new Point(20, 39), Size = new Size(500, 18), UseMnemonic = false };
            // Factory for the footer buttons, which are taller than the settings pills.
            Func<string, int, PillButton> pillOut = (txt, w) => new PillButton
            {
                Text = txt,
                Size = new Size(w, 34),
                Fill = Bg,
                TextColor = Ink,
                Border = LineC,
                Font = new Font("Segoe UI Semibold", 9f)
            };
            var badd = pillOut("+ Add item", 104);
            badd.Fill = Gold;
            badd.TextColor = Color.White;
            badd.Border = Color.Empty;
            var bclose = pillOut("Close", 80);
            var bc = pillOut("Export CSV", 100);
            var bp = pillOut("Export PDF", 104);
            bp.Border = Gold;
            var bx = pillOut("Export to Excel", 136);
            bx.Fill = Ink;
            bx.TextColor = Cream;
            bx.Border = Color.Empty;
            footer.Controls.Add(lblSum);
            footer.Controls.Add(lblTotal);
            footer.Controls.Add(badd);
            footer.Controls.Add(bx);
            footer.Controls.Add(bc);
            footer.Controls.Add(bp);
            footer.Controls.Add(bclose);
            // Lays the buttons out from the right edge in this order: Excel, PDF, CSV, Close (with
            // a double gap) and Add, all vertically centred. The two total labels stretch up to
            // the Add button, keeping a 16-pixel margin, and never drop below 120 scaled pixels.
            footer.Resize += (a, b) =>
            {
                int y = (footer.Height - bx.Height) / 2;
                int g = HiDpi.P(8), g2 = HiDpi.P(18);
                bx.Location = new Point(footer.Width - bx.Width - g2, y);
                bp.Location = new Point(bx.Left - bp.Width - g, y);
                bc.Location = new Point(bp.Left - bc.Width - g, y);
                bclose.Location = new Point(bc.Left - bclose.Width - g * 2, y);
                badd.Location = new Point(bclose.Left - badd.Width - g, y);
                int w = Math.Max(HiDpi.P(120), badd.Left - lblTotal.Left - HiDpi.P(16));
                lblTotal.Width = w;
                lblSum.Width = w;
            };
            // Shown only for a model-based bill. A manual bill adds a plain item directly.
            var addMenu = new ContextMenuStrip();
            addMenu.Items.Add(Loc.T("Item in the selected bill"), null, (a, b) => AddManualRow(""));
            addMenu.Items.Add(Loc.T("Provisional sum"), null, (a, b) => AddManualRow("provisional"));
            addMenu.Items.Add(Loc.T("Prime cost sum"), null, (a, b) => AddManualRow("pcsum"));
            badd.Click += (a, b) =>
            {
                if (manual) AddManualRow("");
                else addMenu.Show(badd, new Point(0, badd.Height));
            };

            // -- grid -----------------------------------------------------------
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Bg,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = true,
                RowHeadersWidth = 24,
                RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
                SelectionMode = DataGridViewSelectionMode.RowHeaderSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToResizeColumns = true,
                AllowUserToOrderColumns = true,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
                EnableHeadersVisualStyles = false,
                GridColor = LineC,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = 34,
                RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            // Initial header colours. ApplyStyle, called later in the constructor, replaces them
            // with the table style's colours.
            grid.ColumnHeadersDefaultCellStyle.BackColor = Ink;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Cream;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9f);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 222, 200);
            grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.RowTemplate.Height = 26;
            // Columns are added in the exact order of the C* constants. The arguments are name,
            // fill weight, read-only and right alignment. Item, Count, Quantity and Amount are
            // read-only because the report computes them.
            AddCol("Item", 62, true);
            AddCol(manual ? "Trade / bill" : "Bill", manual ? 90 : 56, false);
            AddCol("Description", 330, false);
            AddCol("Count", 52, true, true);
            // Unit is a combo with a fixed list. The same list is used by PasteCells to accept
            // pasted units.
            var cUnit = new DataGridViewComboBoxColumn
            {
                HeaderText = "Unit",
                FillWeight = 52,
                FlatStyle = FlatStyle.Flat
            };
            cUnit.Items.AddRange(new object[] { "nr", "m", "m2", "m3", "t", "kg", "item", "sum" });
            grid.Columns.Add(cUnit);
            AddCol("Net qty", 80, false, true);
            AddCol("Waste %", 58, false, true);
            AddCol("Quantity", 84, true, true);
            AddCol("Rate", 80, false, true);
            AddCol("Amount", 104, true, true);
            // Index 3 is Count. ExtraColumns also skips it in manual mode so it stays hidden.
            if (manual) grid.Columns[3].Visible = false;       // CCount unused in a manual BOQ
            // Appends the custom columns after the built-ins, then applies the hidden set and the
            // saved column order.
            ExtraColumns();
            grid.CellValueChanged += OnCell;
            // Commit combo selections immediately so Unit entries take hold.
            grid.CurrentCellDirtyStateChanged += (a, b) =>
            {
                // A combo cell only raises CellValueChanged after a commit. Committing on the
                // dirty event sends a new Unit to OnCell at once instead of waiting for the user
                // to leave the cell.
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Rows and columns that hold the bill's logic cannot be edited directly.
            grid.CellBeginEdit += (o, e) =>
            {
                // Editable is stricter than the ReadOnly flags. Any row whose Tag is not a BoqRow,
                // such as a header or a total, refuses every edit here.
                if (!Editable(grid.Rows[e.RowIndex], e.ColumnIndex)) e.Cancel = true;
            };
            // Underived rows show a drop-down unit; derived rows show it locked.
            grid.DataError += (s, e) => { e.ThrowException = false; };
            // Runs on every paint of a Unit cell. Only a BoqRow that is not Derived gets the
            // drop-down button; every other row, header and total included, shows plain text.
            grid.CellFormatting += (o, e) =>
            {
                if (e.ColumnIndex != CUnit || e.RowIndex < 0) return;
                var cell = grid.Rows[e.RowIndex].Cells[CUnit] as DataGridViewComboBoxCell;
                if (cell == null) return;
                var r = grid.Rows[e.RowIndex].Tag as Core.BoqRow;
                var want = r != null && !r.Derived ? DataGridViewComboBoxDisplayStyle.DropDownButton : DataGridViewComboBoxDisplayStyle.Nothing;
                if (cell.DisplayStyle != want) cell.DisplayStyle = want;
            };
            grid.CellMouseDown += (o, e) =>
            {
                // On a right click the clicked row is selected only if it is not already part of
                // the selection, so a multi-row selection survives for the menu. Setting
                // CurrentCell can throw, for example on a hidden column, so that step is allowed
                // to fail. Row-header clicks report column -1, which Math.Max turns into 0.
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    var row = grid.Rows[e.RowIndex];
                    if (!row.Selected) { grid.ClearSelection(); row.Selected = true; }
                    try { grid.CurrentCell = row.Cells[Math.Max(0, e.ColumnIndex)]; } catch { }
                    TableMenu(row).Show(Cursor.Position);
                }
            };
            grid.ColumnHeaderMouseClick += (o, e) =>
            {
                // A header right click uses CurrentRow, which may be null. TableMenu then leaves
                // out the bill-specific items.
                if (e.Button == MouseButtons.Right)
                    TableMenu(grid.CurrentRow).Show(Cursor.Position);
            };

            // -- toolbar (Word-style) --------------------------------------------
            var gridWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), BackColor = Bg };
            // In WinForms the control at the back of the z-order docks first. Bringing the grid to
            // the front makes it dock last, so it fills the space below the toolbar.
            tbar = Toolbar();
            gridWrap.Controls.Add(tbar);
            gridWrap.Controls.Add(grid);
            grid.BringToFront();
            // Dragging a column saves the new arrangement, except while Fill or ApplyOrder is
            // moving columns itself.
            grid.ColumnDisplayIndexChanged += (a, b) => { if (!filling && !ordering) SaveOrder(); };

            // WinForms docks the last-added control first. Adding the fill panel first and the
            // header last stacks the header, settings bar and divider at the top, the footer at
            // the bottom and the grid panel in the remaining space.
            Controls.Add(gridWrap);
            Controls.Add(footer);
            Controls.Add(divider);
            Controls.Add(cmd);
            Controls.Add(top);
            // ApplyStyle runs before Fill so the row template height and fonts are in place when
            // the rows are created.
            ApplyStyle();
            Fill();

            // -- undo history ------------------------------------------------------
            undo = new UndoTrail(Snapshot, Restore);
            undo.Reset();

            bx.Click += (a, b) => Export("xlsx");
            bc.Click += (a, b) => Export("csv");
            bp.Click += (a, b) => Export("pdf");
            bclose.Click += (a, b) => Close();
            // F11 toggles table view. Escape first leaves table view, and outside it closes the
            // window. While a cell is being edited, Escape is left to the grid to cancel the edit.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F11) { TableView(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape && tableOnly && (grid == null || !grid.IsCurrentCellInEditMode))
                {
                    TableView();
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape && (grid == null || !grid.IsCurrentCellInEditMode)) Close();
            };
            // Remember the rates given here for the next bill.
            FormClosing += (a, b) => { if (!manual) Core.BoqRates.Remember(rep.Pool); };
        }
        /// <summary>
        /// Writes the info line. Bills are counted as runs of equal Bill values along rep.Rows, so
        /// the count assumes rows grouped by bill. Elements add up Count over rows that are neither
        /// derived nor manual. For example, rows in bills A, A, B with counts 2, 3 and 1 give "6
        /// elements in 2 bills".
        /// </summary>
        private void UpdateInfo()
        {
            if (lblInfo == null) return;
            if (manual)
            {
                lblInfo.Text = Loc.T("Manual bill of quantities - add your own items, quantities and prices");
                return;
            }
            int items = 0, bills = 0;
            string last = null;
            foreach (var r in rep.Rows)
            {
                if (r.Bill != last) { bills++; last = r.Bill; }
                if (!r.Derived && !r.Manual) items += r.Count;
            }
            lblInfo.Text = rep.Project + "   ·   " + items + " " + Loc.T("elements in") + " " + bills + " " + Loc.T("bills") + "   ·   " + rep.Materials.Count + " " + Loc.T("materials") + "   ·   " + rep.Rooms.Count + " " + Loc.T("rooms")
                         + (fromLibrary > 0 ? "\n" + fromLibrary + " " + Loc.T("rates filled from your rate library (the prices you gave before)") : "");
        }

        /// <summary>
        /// Columns are not sortable because sorting would move rows away from their bill header and
        /// total rows.
        /// </summary>
        private void AddCol(string name, int weight, bool ro, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = name, FillWeight = weight, ReadOnly = ro, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(c);
        }
        // True when this cell may be edited: free-text cells always, unit only on
        // entered rows; bill and net quantity only on your own rows; your own columns always.
        private bool Editable(DataGridViewRow row, int col)
        {
            // Header and total rows carry no BoqRow, so none of their cells can be edited. For
            // example, a Derived model row allows Description, Waste % and Rate, but neither Unit
            // nor Net qty.
            var r = row.Tag as Core.BoqRow;
            if (r == null) return false;
            if (col >= CBase) return true;
            switch (col)
            {
                case CDesc:
                case CWaste:
                case CRate:
                    return true;
                case CUnit:
                    return !r.Derived;
                case CBill:
                case CNet:
                    return r.Manual;                       // Description passes on CDesc above
                default:
                    return false;
            }
        }

        // Header, total and derived rows show the unit without a drop-down and locked.
        private static void NoCombo(DataGridViewRow r)
        {
            var cell = r.Cells[CUnit] as DataGridViewComboBoxCell;
            if (cell != null)
            {
                cell.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
                cell.ReadOnly = true;
            }
        }

        /// <summary>
        /// Redraws the grid from rep.Rows. A header row is inserted each time Bill changes, and the
        /// bill just ended gets a total row, including the last one. Money cells are then filled by
        /// RefreshMoney. The order of rep.Rows therefore defines the grouping: a bill that appears
        /// in two separate runs gets two headers.
        /// </summary>
        private void Fill()
        {
            filling = true;
            // Redrawing the table must not lose the reader's place.
            int keep = grid.FirstDisplayedScrollingRowIndex;
            grid.Rows.Clear();
            string cur = null;
            var bold = new Font(FontName(), style.Size, FontStyle.Bold);
            // (trade) total row of the bill just ended
            Action billTotal = () =>
            {
                if (cur == null) return;
                if (manual && rep.Rows.Count == 0) return;     // nothing entered: no total
                // Rows.Add returns the new index and takes one value per built-in column, ten in
                // all.
                var r = grid.Rows[grid.Rows.Add("", "", Loc.T("Total of bill") + " " + cur, "", "", "", "", "", "", "")];
                r.ReadOnly = true;
                r.DefaultCellStyle.Font = bold;
                r.Tag = new BillTotal { Bill = cur };
                NoCombo(r);
            };
            foreach (var r in rep.Rows)
            {
                if (r.Bill != cur)
                {
                    billTotal();
                    cur = r.Bill;
                    // When the title equals the code, the header shows the code in capitals in the
                    // Description column and leaves Item blank. Otherwise the code goes to Item
                    // and the title to Description. For example, bill "32" titled "Exterior" shows
                    // "32" and "EXTERIOR".
                    string t = (r.Bill == r.BillTitle) ? r.Bill.ToUpperInvariant() : r.BillTitle.ToUpperInvariant();
                    var h = grid.Rows[grid.Rows.Add(r.Bill == r.BillTitle ? "" : r.Bill, "", t, "", "", "", "", "", "", "")];
                    h.ReadOnly = true;
                    h.DefaultCellStyle.BackColor = Theme.Back(C(style.SecBack));
                    h.DefaultCellStyle.Font = bold;
                    h.DefaultCellStyle.ForeColor = Theme.Fore(C(style.SecText));
                    // Selection colours equal the normal colours, so a selected header does not
                    // look highlighted.
                    h.DefaultCellStyle.SelectionBackColor = h.DefaultCellStyle.BackColor;
                    h.DefaultCellStyle.SelectionForeColor = h.DefaultCellStyle.ForeColor;
                    h.Tag = new BillHead { Bill = r.Bill };
                    NoCombo(h);
                }
                // The Bill column shows Section only for your own rows, and Count is blank for
                // manual and derived rows. The unit defaults to "nr". These number formats follow
                // the current culture, so 1234.5 reads "1,234.5" under English settings. Num
                // accepts either separator convention when reading input back.
                int ix = grid.Rows.Add(
                    r.Code,
                    (r.Manual ? r.Section : ""),
                    r.Description,
                    (r.Manual || r.Derived) ? "" : r.Count.ToString(),
                    string.IsNullOrEmpty(r.Unit) ? "nr" : r.Unit,
                    r.NetQty.ToString("#,##0.###"),
                    r.Waste.ToString("0.##"),
                    r.Qty.ToString("#,##0.00"),
                    r.Rate.ToString("0.##"),
                    Fmt(r.Amount));
                var gr = grid.Rows[ix];
                // The link used by OnCell, Editable, the selection helpers and RefreshMoney to
                // reach the model row.
                gr.Tag = r;
                // Your own columns: data cells (editable unless the row is a header or total).
                for (int k = 0; k < rep.ExtraCols.Count && CBase + k < grid.Columns.Count; k++)
                {
                    string v;
                    r.Extra.TryGetValue(rep.ExtraCols[k], out v);
                    gr.Cells[CBase + k].Value = v ?? "";
                    gr.Cells[CBase + k].Style.BackColor = EditBack;
                }
                // Cells you can type anytime read clearly (computed cells keep the theme).
                foreach (int c in new[] { CBill, CDesc, CUnit, CNet, CWaste, CRate })
                    if (Editable(gr, c)) gr.Cells[c].Style.BackColor = EditBack;
                // Derived rows get a muted description colour and a locked, button-less unit.
                if (r.Derived)
                {
                    gr.Cells[CDesc].Style.ForeColor = Color.FromArgb(206, 182, 132);
                    NoCombo(gr);
                }
            }
            billTotal();
            // Lowered before the scroll restore. RefreshMoney raises and lowers the flag again
            // itself.
            filling = false;
            if (keep >= 0 && keep < grid.Rows.Count)
                try { grid.FirstDisplayedScrollingRowIndex = keep; } catch { }
            RefreshMoney();
        }

        private static Color C(string hex)
        {
            // Accepts hex with or without a leading '#'. A null value becomes "000000", and any
            // text FromHtml rejects falls back to black.
            try { return ColorTranslator.FromHtml("#" + (hex ?? "000000").TrimStart('#')); }
            catch { return Color.Black; }
        }
        private string FontName()
        {
            // GDI+ substitutes another family when the named font is not installed, so a differing
            // Name means the style font is absent and Segoe UI is used.
            try { using (var f = new Font(style.Font, 9f)) return f.Name == style.Font ? style.Font : "Segoe UI"; }
            catch { return "Segoe UI"; }
        }
        private string Fmt(double v)
        {
            // Formats with the invariant culture, so ',' and '.' in the style's format act as
            // group and decimal marks. For example, "#,##0.00" turns 1234.5 into "1,234.50".
            return v.ToString(style.NumFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies the table style to the grid: fonts, Theme-adjusted colours, grid lines and
        /// sizes. Lines "All" draws every border, "None" draws none, and anything else draws
        /// horizontal lines only.
        /// </summary>
        private void ApplyStyle()
        {
            string fn = FontName();
            grid.Font = new Font(fn, style.Size);
            grid.DefaultCellStyle.Font = new Font(fn, style.Size);
            grid.DefaultCellStyle.ForeColor = Theme.Fore(C(style.Text));
            grid.DefaultCellStyle.BackColor = Theme.Back(C(style.RowBack));
            grid.RowsDefaultCellStyle.BackColor = Theme.Back(C(style.RowBack));
            grid.RowsDefaultCellStyle.ForeColor = Theme.Fore(C(style.Text));
            grid.AlternatingRowsDefaultCellStyle.BackColor = style.Zebra ? Theme.Back(C(style.AltBack)) : Theme.Back(C(style.RowBack));
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 62, 46);
            grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.BackgroundColor = Theme.Card;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Back(C(style.HeadBack));
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Fore(C(style.HeadText));
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(fn, style.Size, FontStyle.Bold);
            grid.GridColor = Theme.Border(C(style.LineColor));
            grid.CellBorderStyle = style.Lines == "All" ? DataGridViewCellBorderStyle.Single
                                 : style.Lines == "None" ? DataGridViewCellBorderStyle.None
                                 : DataGridViewCellBorderStyle.SingleHorizontal;
            grid.AdvancedColumnHeadersBorderStyle.All = style.Lines == "All" ? DataGridViewAdvancedCellBorderStyle.Single
                                 : DataGridViewAdvancedCellBorderStyle.None;

            // Row height is the larger of 22 and size × 2.6, rounded. Size 9 gives 23.4, so 23,
            // and size 12 gives 31. It is also applied to rows that already exist.
            int rowH = (int)Math.Round(Math.Max(22f, style.Size * 2.6f));
            grid.RowTemplate.Height = rowH;
            foreach (DataGridViewRow r in grid.Rows) r.Height = rowH;
            // The header is six pixels taller than a row, but never below 30.
            grid.ColumnHeadersHeight = Math.Max(30, rowH + 6);
            HeaderMoney();
        }

        // Rate and Amount carry the unit in their headers.
        private void HeaderMoney()
        {
            // Only the Amount header carries the currency text from style.CurText. An empty text
            // leaves the header without parentheses.
            string u = style.CurText(rep.Currency);
            grid.Columns[CRate].HeaderText = Loc.T("Rate");
            grid.Columns[CAmount].HeaderText = Loc.T("Amount") + (u.Length > 0 ? " (" + u + ")" : "");
        }

        // Re-fill money figures and the running bill totals from the current model
        // without redrawing the table.
        private void RefreshMoney()
        {
            HeaderMoney();
            filling = true;
            var billTot = new Dictionary<string, double>();
            foreach (var r in rep.Rows)
            {
                double t;
                billTot.TryGetValue(r.Bill, out t);
                billTot[r.Bill] = t + r.Amount;
            }
            foreach (DataGridViewRow gr in grid.Rows)
            {
                var r = gr.Tag as Core.BoqRow;
                if (r != null)
                {
                    gr.Cells[CQty].Value = r.Qty.ToString("#,##0.00");
                    gr.Cells[CAmount].Value = Fmt(r.Amount);
                }
                else
                {
                    var t = gr.Tag as BillTotal;
                    if (t != null)
                    {
                        double v;
                        billTot.TryGetValue(t.Bill, out v);
                        gr.Cells[CAmount].Value = Fmt(v);
                    }
                }
            }
            filling = false;
            UpdateTotal();
        }

        /// <summary>
        /// Also passed to the style window as its live-preview callback.
        /// </summary>
        private void Restyle() { ApplyStyle(); Fill(); }

        /// <summary>
        /// The style window edits the live style object and previews through Restyle. Cancel swaps
        /// in the clone taken beforehand, and rep.Style is pointed at it too because it still
        /// refers to the edited object.
        /// </summary>
        private void OpenStyle()
        {
            // Cancel rolls back to how the table looked when the window opened.
            var keep = style.Clone();
            if (BoqStyleWindow.Edit(this, style, tCurrency, Restyle))
                style.Save();
            else
            {
                style = keep;
                rep.Style = style;
                Restyle();
            }
        }

        private void OpenOptions()
        {
            // The callback rebuilds and redraws while the options window is open. The settings are
            // saved, and an undo step recorded, however the window was closed.
            BoqOptionsWindow.Edit(this, rep.Settings, !manual, delegate { rep.Rebuild(); Fill(); UpdateInfo(); });
            rep.Settings.Save();
            if (undo != null) undo.Track();
        }

        /// <summary>
        /// kind is "" for a plain item, or "provisional" or "pcsum" for the sums. Only a plain item
        /// is placed into a bill here, and the two sums get a starter description instead. After
        /// the redraw, the new row's Description cell is opened for typing.
        /// </summary>
        private void AddManualRow(string kind)
        {
            var r = rep.AddManual(kind);
            // A plain item joins the bill of the selected row, else the last bill.
            if (kind == "")
            {
                // A header or total row as current row gives no BoqRow, so the item then goes to
                // the last bill.
                var cur = grid.CurrentRow != null ? grid.CurrentRow.Tag as Core.BoqRow : null;
                if (cur != null) r.Section = cur.Bill;
                else if (rep.Rows.Count > 0) r.Section = rep.Rows[rep.Rows.Count - 1].Bill;
            }
            if (kind == "provisional") r.Desc = Loc.T("Provisional sum for ...");
            if (kind == "pcsum") r.Desc = Loc.T("Prime cost sum for the supply of ...");
            rep.Rebuild();
            Fill();
            UpdateInfo();
            foreach (DataGridViewRow gr in grid.Rows)
            {
                if (gr.Tag == r)
                {
                    grid.CurrentCell = gr.Cells[CDesc];
                    grid.BeginEdit(true);
                    break;
                }
            }
            if (undo != null) undo.Track();
        }

        /// <summary>
        /// Reads a typed or stored number and returns fallback when nothing parses. Boxed numeric
        /// values pass straight through. Percent signs and ordinary or non-breaking spaces are
        /// removed first, so "15 %" reads as 15. Convert.ToString of null gives an empty string,
        /// which ends in the fallback.
        /// </summary>
        private static double Num(object v, double fallback)
        {
            if (v is double) return (double)v;
            if (v is decimal || v is int || v is long || v is float) return Convert.ToDouble(v);
            string s = Convert.ToString(v, CultureInfo.CurrentCulture).Replace("%", "").Replace(" ", "").Replace("\u00A0", "").Trim();
            var ns = NumberStyles.Float | NumberStyles.AllowThousands;
            // Resolve "1,234.56" / "1.234,56": when both separator kinds appear the
            // last one is the decimal mark, others are grouping. A lone mark with
            // exactly three trailing digits stays grouping (EN "1,234", FR "1.234").
            int dots = 0, commas = 0;
            foreach (char ch in s) { if (ch == '.') dots++; else if (ch == ',') commas++; }
            if (dots + commas > 0)
            {
                int last = Math.Max(s.LastIndexOf('.'), s.LastIndexOf(','));
                bool mixed = dots > 0 && commas > 0;
                bool single = dots + commas == 1;
                int after = s.Length - last - 1;
                bool sole = after > 0;
                for (int i = last + 1; i < s.Length; i++) if (!char.IsDigit(s[i])) { sole = false; break; }
                // Worked cases. "1.234,56" is mixed, so the last mark (',') is the decimal one and
                // it reads 1234.56. "12,5" has a single mark with one digit after it and reads
                // 12.5. "1,234" has a single mark with three digits after it and falls through to
                // the culture parse below.
                if (sole && (mixed || (single && after != 3)))
                {
                    double d;
                    // Removes every mark before the decimal one and rebuilds the text with '.' for
                    // the invariant parse.
                    if (double.TryParse(s.Substring(0, last).Replace(".", "").Replace(",", "") + "." + s.Substring(last + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                }
            }
            double r;
            // The current culture is tried first, then the invariant culture. Both allow thousands
            // separators.
            if (double.TryParse(s, ns, CultureInfo.CurrentCulture, out r)) return r;
            if (double.TryParse(s, ns, CultureInfo.InvariantCulture, out r)) return r;
            return fallback;
        }

        /// <summary>
        /// Writes an edited cell back into its model row. Writes made by code (filling) and rows
        /// without a BoqRow are ignored. A custom column stores the trimmed text, and an empty text
        /// removes the key. Built-in numeric cells keep the old value when the text does not parse.
        /// </summary>
        private void OnCell(object sender, DataGridViewCellEventArgs e)
        {
            if (filling || e.RowIndex < 0) return;
            var gr = grid.Rows[e.RowIndex];
            var r = gr.Tag as Core.BoqRow;
            if (r == null) return;
            object v = gr.Cells[e.ColumnIndex].Value;
            bool structural = false;
            if (e.ColumnIndex >= CBase)
            {
                int k = e.ColumnIndex - CBase;
                if (k < rep.ExtraCols.Count)
                {
                    string cell = Convert.ToString(v)?.Trim() ?? "";
                    if (cell.Length == 0) r.Extra.Remove(rep.ExtraCols[k]); else r.Extra[rep.ExtraCols[k]] = cell;
                }
                if (undo != null) undo.Track();
                return;
            }
            switch (e.ColumnIndex)
            {
                case CUnit: r.Unit = Convert.ToString(v); break;
                // Negative rates become 0. For example, "-5" gives 0, while "abc" keeps the
                // previous rate.
                case CRate: r.Rate = Math.Max(0, Num(v, r.Rate)); break;
                // Waste is clamped to 0-500, so "650" stores 500. WasteSet marks the value as
                // typed by the user.
                case CWaste: r.Waste = Math.Max(0, Math.Min(500, Num(v, r.Waste))); r.WasteSet = true; break;
                case CDesc:
                    r.Desc = Convert.ToString(v) ?? "";
                    // DescSet marks the description as typed by the user.
                    r.DescSet = true;
                    break;
                case CNet:
                    if (r.Manual) r.ManualQty = Num(v, r.ManualQty);
                    break;
                case CBill:
                    // Changing a manual row's bill moves it to another group, which needs a full
                    // rebuild.
                    if (r.Manual) { r.Section = (Convert.ToString(v) ?? "").Trim(); structural = true; }
                    break;
            }
            if (structural)
            {
                // Deferred with BeginInvoke so the rebuild runs after the grid has finished
                // handling this edit. Fill clears every row, including the one being committed.
                BeginInvoke(new Action(() => { rep.Rebuild(); Fill(); UpdateInfo(); if (undo != null) undo.Track(); }));
                return;
            }
            // Shows the stored values back in the cells, so a clamped 650 reads "500" and an
            // unparsed entry shows the old value. The writes are made under filling so this
            // handler does not run again.
            filling = true;
            gr.Cells[CNet].Value = r.NetQty.ToString("#,##0.###");
            gr.Cells[CWaste].Value = r.Waste.ToString("0.##");
            filling = false;
            RefreshMoney();
            if (undo != null) undo.Track();
        }

        // ---- undo history ---------------------------------------------------------

        // Separator characters are blanked out of your text so the fields stay aligned.
        private static string Esc(string v)
        {
            // The three characters replaced here are the ASCII unit, group and record separators
            // that Snapshot uses. Null becomes an empty string.
            return (v ?? "").Replace('\u001F', ' ').Replace('\u001D', ' ').Replace('\u001E', ' ');
        }

        // Invariant with full precision: what goes down comes back up unchanged.
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        // Plain data in a flat fixed format that records every change you can make
        // in the window: the settings bar and the standard options, then your
        // entries in row order, then the column arrangement.
        private string Snapshot()
        {
            var sb = new StringBuilder();
            var s = rep.Settings;
            // Setting fields 0-13: currency, standard, prelims, contingency, overheads, tax, tax
            // name, the flag string, then the six rebar values. Restore applies the settings only
            // when all 14 are present.
            sb.Append(rep.Currency)
              .Append('\u001F').Append(s.Standard)
              .Append('\u001F').Append(D(s.Prelims)).Append('\u001F').Append(D(s.Contingency)).Append('\u001F').Append(D(s.Overheads))
              .Append('\u001F').Append(D(s.Tax)).Append('\u001F').Append(Esc(s.TaxName))
              .Append('\u001F').Append(s.Rebar ? 1 : 0).Append(s.Formwork ? 1 : 0).Append(s.Earthworks ? 1 : 0).Append(s.Finishes ? 1 : 0).Append(s.TypicalWaste ? 1 : 0)
              .Append('\u001F').Append(D(s.RebarFoundations)).Append('\u001F').Append(D(s.RebarColumns)).Append('\u001F').Append(D(s.RebarBeams)).Append('\u001F').Append(D(s.RebarSlabs)).Append('\u001F').Append(D(s.RebarWalls)).Append('\u001F').Append(D(s.RebarStairs));
            sb.Append('\u001E');
            // Each id is followed by a comma. Restore splits with RemoveEmptyEntries, so the
            // trailing comma is harmless.
            foreach (int id in rep.Removed) sb.Append(id).Append(',');
            sb.Append('\u001E');
            // Nine fields per entry, in this order: Id, Section, Desc, DescSet, Unit, Rate,
            // ManualQty, Waste, WasteSet. The trailing GS leaves an empty last record, which
            // Restore skips because it has fewer than nine fields.
            foreach (var r in rep.Pool)                   // row entries
                sb.Append(r.Id).Append('\u001F').Append(Esc(r.Section)).Append('\u001F').Append(Esc(r.Desc))
                  .Append('\u001F').Append(r.DescSet ? 1 : 0).Append('\u001F').Append(Esc(r.Unit))
                  .Append('\u001F').Append(D(r.Rate)).Append('\u001F').Append(D(r.ManualQty))
                  .Append('\u001F').Append(D(r.Waste)).Append('\u001F').Append(r.WasteSet ? 1 : 0).Append('\u001D');
            sb.Append('\u001E');
            sb.Append(string.Join("\u001F", rep.ExtraCols.ConvertAll(Esc).ToArray()));
            sb.Append('\u001D');
            sb.Append(string.Join("\u001F", new System.Collections.Generic.List<string>(rep.HiddenCols).ConvertAll(Esc).ToArray()));
            sb.Append('\u001D');
            // Title pairs are key, value, each followed by US. Restore reads only whole pairs, so
            // the trailing separator adds nothing.
            foreach (var kv in rep.BillTitles) sb.Append(Esc(kv.Key)).Append('\u001F').Append(Esc(kv.Value)).Append('\u001F');
            sb.Append('\u001E');
            // Only rows that hold custom values are written, as the id followed by key/value
            // pairs.
            foreach (var r in rep.Pool)                   // values in your own columns
                if (r.Extra.Count > 0)
                {
                    sb.Append(r.Id);
                    foreach (var kv in r.Extra) sb.Append('\u001F').Append(Esc(kv.Key)).Append('\u001F').Append(Esc(kv.Value));
                    sb.Append('\u001D');
                }
            sb.Append('\u001E');
            // Titles are kept only for your own rows. Model rows take their bill title from the
            // report.
            foreach (var r in rep.Pool)                   // bill names of your own rows
                if (r.Manual && !string.IsNullOrEmpty(r.Title))
                    sb.Append(r.Id).Append('\u001F').Append(Esc(r.Title)).Append('\u001D');
            sb.Append('\u001E');
            // Pool order as comma-separated ids, then GS and the column order names.
            foreach (var r in rep.Pool)                   // row order, then column order
                sb.Append(r.Id).Append(',');
            sb.Append('\u001D').Append(string.Join("\u001F", rep.ColumnOrder.ConvertAll(Esc).ToArray()));
            return sb.ToString();
        }

        // Rewinds to an entry written by Snapshot; nothing is recorded by this.
        private void Restore(string st)
        {
            var parts = st.Split('\u001E');
            if (parts.Length < 3) return;
            var set = parts[0].Split('\u001F');
            // Reads setting field i through Num. A missing field reads as "0".
            Func<int, double> num = i => Num(set.Length > i ? set[i] : "0", 0);
            var setting = rep.Settings;
            if (set.Length >= 14)
            {
                rep.Currency = set[0];
                setting.Standard = (int)num(1);
                setting.Prelims = num(2); setting.Contingency = num(3); setting.Overheads = num(4);
                setting.Tax = num(5); setting.TaxName = set[6];
                // Padding with zeros makes missing flags false. For example, "11" gives Rebar and
                // Formwork on and the other three off.
                string f = set[7] + "00000";
                setting.Rebar = f[0] == '1'; setting.Formwork = f[1] == '1'; setting.Earthworks = f[2] == '1'; setting.Finishes = f[3] == '1'; setting.TypicalWaste = f[4] == '1';
                setting.RebarFoundations = num(8); setting.RebarColumns = num(9); setting.RebarBeams = num(10); setting.RebarSlabs = num(11); setting.RebarWalls = num(12); setting.RebarStairs = num(13);
            }
            // Replaced rather than merged, so rows deleted after the entry was recorded come back.
            rep.Removed.Clear();
            foreach (string id in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                { int m; if (int.TryParse(id, out m)) rep.Removed.Add(m); }
            var had = new HashSet<int>();
            foreach (string rec in parts[2].Split('\u001D'))
            {
                var f = rec.Split('\u001F');
                int id;
                if (f.Length >= 9 && int.TryParse(f[0], out id))
                {
                    var row = rep.Pool.Find(x => x.Id == id);
                    if (row != null)
                    {
                        had.Add(id);
                        row.Section = f[1]; row.Desc = f[2]; row.DescSet = f[3] == "1"; row.Unit = f[4];
                        row.Rate = Num(f[5], 0); row.ManualQty = Num(f[6], 0); row.Waste = Num(f[7], 0); row.WasteSet = f[8] == "1";
                    }
                }
            }
            // Rows you added after this entry was recorded are taken out again.
            foreach (var r in rep.Pool)
                if (r.Manual && !had.Contains(r.Id)) rep.Removed.Add(r.Id);
            // Older entries hold fewer parts.
            if (parts.Length >= 6)
            {
                var cmap = parts[3].Split('\u001D');
                rep.ExtraCols.Clear();
                // Splitting an empty segment gives one empty string, which the length check drops.
                if (cmap.Length > 0) foreach (var c in cmap[0].Split('\u001F')) { if (c.Length > 0) rep.ExtraCols.Add(c); }
                rep.HiddenCols.Clear();
                if (cmap.Length > 1) foreach (var c in cmap[1].Split('\u001F')) { if (c.Length > 0) rep.HiddenCols.Add(c); }
                rep.BillTitles.Clear();
                if (cmap.Length > 2)
                {
                    var bt = cmap[2].Split('\u001F');
                    for (int i = 0; i + 1 < bt.Length; i += 2) rep.BillTitles[bt[i]] = bt[i + 1];
                }
                // Cleared first so custom values typed after the entry was recorded disappear.
                foreach (var r in rep.Pool) r.Extra.Clear();
                foreach (string rec in parts[4].Split('\u001D'))
                {
                    var ef = rec.Split('\u001F');
                    int id;
                    // Empty trailing records fail the id parse and are skipped.
                    if (!int.TryParse(ef[0], out id)) continue;
                    var row = rep.Pool.Find(x => x.Id == id);
                    if (row == null) continue;
                    for (int i = 1; i + 1 < ef.Length; i += 2) row.Extra[ef[i]] = ef[i + 1];
                }
                foreach (string rec in parts[5].Split('\u001D'))
                {
                    var tf = rec.Split('\u001F');
                    int id;
                    if (tf.Length < 2 || !int.TryParse(tf[0], out id)) continue;
                    var row = rep.Pool.Find(x => x.Id == id);
                    if (row != null) row.Title = tf[1];
                }
                if (parts.Length >= 7)
                {
                    // Listed rows come first in their saved order, with duplicates ignored,
                    // followed by any other pool rows in their current order. For example, pool
                    // [1,2,3,4] with a saved "3,1," becomes [3,1,2,4].
                    var ordf = parts[6].Split(new[] { '\u001D' }, StringSplitOptions.None);
                    var order = new List<Core.BoqRow>();
                    foreach (var id in ordf[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int rid;
                        if (!int.TryParse(id, out rid)) continue;
                        var row = rep.Pool.Find(x => x.Id == rid);
                        if (row != null && !order.Contains(row)) order.Add(row);
                    }
                    foreach (var row in rep.Pool) if (!order.Contains(row)) order.Add(row);
                    rep.Pool.Clear();
                    rep.Pool.AddRange(order);
                    rep.ColumnOrder.Clear();
                    if (ordf.Length > 1)
                        foreach (var c in ordf[1].Split('\u001F')) { if (c.Length > 0) rep.ColumnOrder.Add(c); }
                }
                // Recreates the custom columns and applies the restored hidden set and column
                // order before the redraw.
                ExtraColumns();
            }
            // Under filling the Standard handler returns early. Setting the currency text still
            // runs its TextChanged handler, which reads the same code back into rep.Currency.
            filling = true;
            cStandard.SelectedIndex = Math.Max(0, Math.Min(cStandard.Items.Count - 1, setting.Standard));
            string shown = rep.Currency;
            foreach (var c in Core.Currencies.All)
                if (c.StartsWith(rep.Currency + " ")) { shown = c; break; }
            if (tCurrency.Text != shown) tCurrency.Text = shown;
            filling = false;
            setting.Save();                               // the restored options are saved as well
            rep.Rebuild();
            Fill();
            UpdateInfo();
        }
        private Control Toolbar()                          // Word-style buttons above the table
        {
            // Toolbar above the grid: a wrapping flow of flat buttons separated by narrow empty
            // labels.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Bg, Padding = new Padding(0, 0, 0, 6) };
            var tip = new ToolTip();
            Func<string, string, Action, Button> btn = (txt, hint, act) =>
            {
                var b = new Button
                {
                    Text = txt,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Bg,
                    ForeColor = Ink,
                    Font = new Font("Segoe UI", 8.5f),
                    Margin = new Padding(0, 0, 3, 0),
                    Padding = new Padding(4, 0, 4, 0),
                    MinimumSize = new Size(0, 28),
                    Height = 28,
                    Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderColor = LineC;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 56, 48);
                // Every toolbar action hands focus back to the grid so keyboard shortcuts act on
                // the table right away.
                b.Click += (a, e) => { act(); grid.Focus(); };
                tip.SetToolTip(b, hint);
                bar.Controls.Add(b);
                return b;
            };
            Action gap = () => bar.Controls.Add(new Label { Width = 10, Height = 26, Text = "", Margin = new Padding(0) });

            btn("+ " + Loc.T("Row above"), Loc.T("Insert a row above the selected one"), () => InsertRow(true));
            btn("+ " + Loc.T("Row below"), Loc.T("Insert a row below the selected one (Ctrl + +)"), () => InsertRow(false));
            btn("⧉ " + Loc.T("Duplicate"), Loc.T("Duplicate the selected rows (Ctrl+D)"), () => DuplicateRows());
            btn("↑", Loc.T("Move the selected rows up (Alt+Up)"), () => MoveRows(-1));
            btn("↓", Loc.T("Move the selected rows down (Alt+Down)"), () => MoveRows(1));
            btn("✕ " + Loc.T("Delete rows"), Loc.T("Delete the selected rows (Ctrl + -)"), () => DeleteRows());
            gap();
            btn("⇤ " + Loc.T("Column left"), Loc.T("Insert a column left of the selected cell"), () => InsertColumn(true));
            btn("⇥ " + Loc.T("Column right"), Loc.T("Insert a column right of the selected cell"), () => InsertColumn(false));
            btn("✕ " + Loc.T("Delete column"), Loc.T("Delete the selected column (built-in columns are hidden instead)"), () => DeleteColumn());
            gap();
            // Reuses the context menu's "Add a bill" handler by finding the item whose text starts
            // with the same localized words. If no item matches, the button does nothing.
            btn("▤ " + Loc.T("New bill"), Loc.T("Add a bill / category"), () =>
            {
                foreach (ToolStripItem it in TableMenu(grid.CurrentRow).Items)
                    if (it.Text.StartsWith(Loc.T("Add a bill")))
                    { it.PerformClick(); break; }
            });
            btn("⎘ " + Loc.T("Paste from Excel"), Loc.T("Paste cells copied in Excel / Word (Ctrl+V): new rows are added when needed"), () => PasteCells());
            btn("☰ " + Loc.T("More..."), Loc.T("Rename / delete bills, rename columns, show or hide columns"), () => TableMenu(grid.CurrentRow).Show(Cursor.Position));
            gap();
            // Stored so TableView can switch its label.
            this.bTable = btn("⛶ " + Loc.T("Table view"), Loc.T("Show the table on its own, full screen (F11). Esc goes back."), () => TableView());
            return bar;
        }

        // Selected rows, in table order.
        private List<Core.BoqRow> SelectedItems()
        {
            var list = new List<Core.BoqRow>();
            var seen = new HashSet<int>();
            foreach (DataGridViewRow gr in grid.SelectedRows)
            {
                var r = gr.Tag as Core.BoqRow;
                if (r != null && seen.Add(gr.Index)) list.Add(r);
            }
            foreach (DataGridViewCell c in grid.SelectedCells)
            {
                var r = grid.Rows[c.RowIndex].Tag as Core.BoqRow;
                if (r != null && seen.Add(c.RowIndex)) list.Add(r);
            }
            if (list.Count == 0 && grid.CurrentRow != null)
            {
                var r = grid.CurrentRow.Tag as Core.BoqRow;
                if (r != null) list.Add(r);
            }
            list.Sort((x, y) => rep.Rows.IndexOf(x).CompareTo(rep.Rows.IndexOf(y)));
            return list;
        }

        // Whole selected rows are deleted; a selection of cells is cleared instead.
        private bool WholeRowsSelected()
        {
            // With RowHeaderSelect, clicking a row header selects the whole row, while clicking in
            // cells selects only those cells.
            return grid.SelectedRows.Count > 0;
        }

        // Editable cells in the selection are emptied rather than dropping rows:
        // derived and structural cells keep their content.
        private bool ClearCells()
        {
            // Unit cells are skipped. Text columns (custom, Description, Bill) become "", and
            // numeric ones become "0". Each write raises CellValueChanged, so OnCell updates the
            // model for every cell. Returning false lets the Delete key fall through to the base
            // handling.
            bool any = false;
            foreach (DataGridViewCell c in grid.SelectedCells)
            {
                var gr = grid.Rows[c.RowIndex];
                if (gr.Tag is Core.BoqRow && Editable(gr, c.ColumnIndex) && c.ColumnIndex != CUnit)
                {
                    c.Value = c.ColumnIndex >= CBase || c.ColumnIndex == CDesc || c.ColumnIndex == CBill ? "" : "0";
                    any = true;
                }
            }
            return any;
        }

        private void Rebuilt(Core.BoqRow focus)
        {
            rep.Rebuild();
            Fill();
            UpdateInfo();
            if (focus != null)
            {
                foreach (DataGridViewRow gr in grid.Rows)
                    if (gr.Tag == focus)
                    {
                        try { grid.ClearSelection(); grid.CurrentCell = gr.Cells[CDesc]; gr.Selected = true; }
                        catch { }
                        break;
                    }
            }
            if (undo != null) undo.Track();
        }

        private void InsertRow(bool above)
        {
            var gr = grid.CurrentRow;
            string bill = BillOf(gr);
            var anchor = gr != null ? gr.Tag as Core.BoqRow : null;
            var r = rep.AddManual("");
            if (bill != null)
            {
                r.Section = bill;
                // The bill's title is taken from its first row in rep.Rows.
                var h = rep.Rows.Find(x => x.Bill == bill);
                if (h != null) r.Title = h.BillTitle;
            }
            else if (rep.Rows.Count > 0)
            {
                r.Section = rep.Rows[rep.Rows.Count - 1].Bill;
                r.Title = rep.Rows[rep.Rows.Count - 1].BillTitle;
            }
            if (anchor != null && anchor.Manual)
            {
                // AddManual has already placed the row in the pool. It is taken out and reinserted
                // beside the anchor.
                rep.Pool.Remove(r);
                int i = rep.Pool.IndexOf(anchor);
                rep.Pool.Insert(above ? i : i + 1, r);
            }
            Rebuilt(r);
            try { grid.BeginEdit(true); } catch { }
        }

        private void DuplicateRows()
        {
            var list = SelectedItems();
            if (list.Count == 0) return;
            Core.BoqRow first = null;
            foreach (var src in list)
            {
                var r = rep.AddManual(src.Manual ? src.Kind : "");
                r.Section = src.Bill;
                r.Title = src.BillTitle;
                r.Desc = src.Description;
                r.Unit = src.Unit;
                r.ManualQty = src.NetQty;
                r.Rate = src.Rate;
                r.Waste = src.Waste;
                r.WasteSet = true;
                foreach (var kv in src.Extra) r.Extra[kv.Key] = kv.Value;
                if (src.Manual) { rep.Pool.Remove(r); rep.Pool.Insert(rep.Pool.IndexOf(src) + 1, r); }
                first = r;
            }
            Rebuilt(first);
        }

        private void MoveRows(int dir)
        {
            var list = SelectedItems().FindAll(r => r.Manual);
            if (list.Count == 0) { MessageBox.Show(this, Loc.T("Only rows you added can be moved; rows from the model follow the standard's order."), "Pelvatra"); return; }
            // For a move down, rows are handled bottom first, so neighbours in the selection do
            // not swap with each other. For example, with peers [a,b,c] and a and b selected, b
            // swaps with c giving [a,c,b], then a swaps with c giving [c,a,b].
            if (dir > 0) list.Reverse();
            foreach (var r in list)
            {
                var peers = rep.Pool.FindAll(x => x.Manual && !rep.Removed.Contains(x.Id) && x.Bill == r.Bill);
                int ix = peers.IndexOf(r) + dir;
                if (ix < 0 || ix >= peers.Count) continue;
                var o = peers[ix];
                int i = rep.Pool.IndexOf(r), j = rep.Pool.IndexOf(o);
                rep.Pool[i] = o;
                rep.Pool[j] = r;
            }
            // After the reverse for a move down, list[0] is the lowest selected row.
            var focus = list[0];
            rep.Rebuild();
            Fill();
            UpdateInfo();
            grid.ClearSelection();
            foreach (DataGridViewRow gr in grid.Rows)
                if (list.Contains(gr.Tag as Core.BoqRow))
                {
                    gr.Selected = true;
                    if (gr.Tag == focus) try { grid.CurrentCell = gr.Cells[CDesc]; } catch { }
                }
            if (undo != null) undo.Track();
        }

        // Adds one of your own columns left or right of the current cell.
        private void InsertColumn(bool left)
        {
            // An empty answer or Cancel stops here. A name already used by a custom column is
            // refused.
            string name = Ask(Loc.T("New column"), Loc.T("Column name (e.g. Brand, Supplier, Notes, Labour rate)"), "");
            if (string.IsNullOrEmpty(name)) return;
            if (rep.ExtraCols.Contains(name)) { MessageBox.Show(this, Loc.T("There is already a column with this name."), "Pelvatra"); return; }
            int anchor = grid.CurrentCell != null ? grid.CurrentCell.ColumnIndex : grid.Columns.Count - 1;
            // Where the eye expects: left/right of the current column, all in one order.
            int disp = grid.Columns[Math.Max(0, Math.Min(grid.Columns.Count - 1, anchor))].DisplayIndex + (left ? 0 : 1);
            // Position in rep.ExtraCols: beside the current custom column, or at the end when a
            // built-in column is current.
            int pos = anchor >= CBase ? (anchor - CBase) + (left ? 0 : 1) : rep.ExtraCols.Count;
            rep.ExtraCols.Insert(Math.Max(0, Math.Min(rep.ExtraCols.Count, pos)), name);
            // Saves the arrangement as it is before the new column exists. The new name is then
            // placed at the display position and shown by ExtraColumns.
            SaveOrder();          // keep the existing column arrangement
            rep.ColumnOrder.Remove(name);
            rep.ColumnOrder.Insert(Math.Max(0, Math.Min(rep.ColumnOrder.Count, disp)), name);
            ExtraColumns();
            Fill();
            foreach (DataGridViewColumn c in grid.Columns)
                if (c.HeaderText == name)
                {
                    try { grid.CurrentCell = grid.Rows[Math.Max(0, grid.CurrentCell != null ? grid.CurrentCell.RowIndex : 0)].Cells[c.Index]; }
                    catch { }
                    break;
                }
            if (undo != null) undo.Track();
        }

        private void DeleteColumn()
        {
            if (grid.CurrentCell == null) return;
            int c = grid.CurrentCell.ColumnIndex;
            if (c >= CBase)
            {
                string name = rep.ExtraCols[c - CBase];
                if (MessageBox.Show(this, string.Format(Loc.T("Delete the column \"{0}\" and what is written in it? (Ctrl+Z brings it back)"), name), "Pelvatra", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                rep.ExtraCols.Remove(name);
                rep.ColumnOrder.Remove(name);
                foreach (var r in rep.Pool) r.Extra.Remove(name);
                ExtraColumns();
                Fill();
                if (undo != null) undo.Track();
            }
            else
            {
                // Hideable and HideCol are parallel arrays, so k finds the name for the column
                // index.
                int k = Array.IndexOf(HideCol, c);
                if (k >= 0) { rep.HiddenCols.Add(Hideable[k]); ExtraColumns(); if (undo != null) undo.Track(); }
                else MessageBox.Show(this, Loc.T("Item, Description, Quantity, Rate and Amount make the bill's totals and stay. Count, Bill, Unit, Net qty and Waste % can be hidden; your own columns can be deleted."), "Pelvatra");
            }
        }

        private void PasteCells()
        {
            string text = null;
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
            if (string.IsNullOrEmpty(text)) return;
            var lines = new List<string[]>();
            // Line endings are normalised and trailing newlines removed, so the final newline an
            // Excel copy usually ends with does not make an extra empty row.
            foreach (var ln in text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n'))
                lines.Add(ln.Split('\t'));
            if (lines.Count == 0) return;
            var anchor = grid.CurrentCell;
            int first = anchor != null ? anchor.ColumnIndex : CDesc;
            if (first == CItem || first == CCount || first == CQty || first == CAmount) first = CDesc;
            // Rows for the pasted block: under the selection, then by adding further
            // blank rows (a list pasted at the end of the table must not be lost).
            var rows = new List<DataGridViewRow>();
            // With no current cell the loop starts past the last row, so every pasted line gets a
            // new row.
            for (int i = anchor != null ? anchor.RowIndex : grid.Rows.Count; i < grid.Rows.Count && rows.Count < lines.Count; i++)
                if (grid.Rows[i].Tag is Core.BoqRow) rows.Add(grid.Rows[i]);
            int more = lines.Count - rows.Count;
            var newRows = new List<Core.BoqRow>();
            if (more > 0)
            {
                // New rows join the current row's bill, or whatever bill AddManual gives them when
                // there is no current row.
                string bill = BillOf(anchor != null ? grid.Rows[anchor.RowIndex] : null);
                var host = bill != null ? rep.Rows.Find(x => x.Bill == bill) : null;
                for (int i = 0; i < more; i++)
                {
                    var r = rep.AddManual("");
                    if (bill != null) { r.Section = bill; if (host != null) r.Title = host.BillTitle; }
                    newRows.Add(r);
                }
                var anchors = new List<Core.BoqRow>();
                // Fill replaces every grid row, so the targets are kept as model rows and found
                // again by Tag after the redraw.
                foreach (var r in rows) anchors.Add((Core.BoqRow)r.Tag);   // rows referenced before rebuild
                rep.Rebuild();
                Fill();
                rows.Clear();
                foreach (var a in anchors)
                    foreach (DataGridViewRow gr in grid.Rows)
                        if (gr.Tag == a) { rows.Add(gr); break; }
                foreach (var r in newRows)
                    foreach (DataGridViewRow gr in grid.Rows)
                        if (gr.Tag == r) { rows.Add(gr); break; }
            }
            // Writable columns, indexed in paste order.
            var cols = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn col in grid.Columns)
                if (col.Visible && col.DisplayIndex >= grid.Columns[first].DisplayIndex) cols.Add(col);
            cols.Sort((a, b) => a.DisplayIndex.CompareTo(b.DisplayIndex));
            var colIx = cols.ConvertAll(c => c.Index);
            for (int i = 0; i < lines.Count && i < rows.Count; i++)
                for (int j = 0; j < lines[i].Length && j < colIx.Count; j++)
                {
                    var gr = rows[i];
                    int c = colIx[j];
                    if (!Editable(gr, c)) continue;           // derived cells keep their text
                    string v = lines[i][j].Trim();
                    if (c == CUnit)
                    {
                        // Units are lower-cased and superscripts turned into digits, so "M²"
                        // becomes "m2". A unit outside the combo list is skipped.
                        string u = v.Replace("²", "2").Replace("³", "3").ToLowerInvariant();
                        var units = new[] { "nr", "m", "m2", "m3", "t", "kg", "item", "sum" };
                        if (Array.IndexOf(units, u) < 0) continue;     // unknown units are skipped
                        v = u;
                    }
                    // Each write goes through OnCell, which updates the model row.
                    try { gr.Cells[c].Value = v; } catch { }
                }
            rep.Rebuild();
            Fill();
            UpdateInfo();
            if (undo != null) undo.Track();
        }

        private void SaveOrder()
        {
            var cols = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn c in grid.Columns) cols.Add(c);
            cols.Sort((a, b) => a.DisplayIndex.CompareTo(b.DisplayIndex));
            rep.ColumnOrder.Clear();
            foreach (var c in cols)
                rep.ColumnOrder.Add(c.Index < CBase ? "#" + c.Index : c.HeaderText);
        }

        private void ApplyOrder()
        {
            if (rep.ColumnOrder.Count == 0) return;
            ordering = true;
            try
            {
                int pos = 0;
                foreach (string name in rep.ColumnOrder)
                {
                    DataGridViewColumn col = null;
                    if (name.StartsWith("#"))
                    {
                        int ix;
                        if (int.TryParse(name.Substring(1), out ix) && ix < CBase) col = grid.Columns[ix];
                    }
                    else
                        foreach (DataGridViewColumn c in grid.Columns)
                            if (c.Index >= CBase && c.HeaderText == name) { col = c; break; }
                    if (col != null && pos < grid.Columns.Count) col.DisplayIndex = pos++;
                }
            }
            catch { } finally { ordering = false; }
        }

        // Rebuild custom columns from rep.ExtraCols (clearing out stale ones) and
        // apply the built-in show/hide flags.
        private void ExtraColumns()
        {
            while (grid.Columns.Count > CBase) grid.Columns.RemoveAt(grid.Columns.Count - 1);
            foreach (var name in rep.ExtraCols)
            {
                var c = new DataGridViewTextBoxColumn { HeaderText = name, FillWeight = 80, SortMode = DataGridViewColumnSortMode.NotSortable };
                grid.Columns.Add(c);
            }
            for (int k = 0; k < Hideable.Length; k++) if (!manual || HideCol[k] != CCount) grid.Columns[HideCol[k]].Visible = !rep.HiddenCols.Contains(Hideable[k]);
            ApplyOrder();
        }

        private string BillOf(DataGridViewRow gr)
        {
            if (gr == null) return null;
            var r = gr.Tag as Core.BoqRow;
            if (r != null) return r.Bill;
            var h = gr.Tag as BillHead;
            if (h != null) return h.Bill;
            var t = gr.Tag as BillTotal;
            if (t != null) return t.Bill;
            return null;
        }

        private ContextMenuStrip TableMenu(DataGridViewRow at)
        {
            var m = new ContextMenuStrip();
            string bill = BillOf(at);
            string billName = bill;
            if (bill != null)
            {
                var h = rep.Rows.Find(x => x.Bill == bill);
                if (h != null) billName = h.BillTitle;
            }
            m.Items.Add(Loc.T("Insert a row above"), null, (a, b) => InsertRow(true));
            m.Items.Add(Loc.T("Insert a row below") + "   (Ctrl + +)", null, (a, b) => InsertRow(false));
            m.Items.Add(Loc.T("Duplicate the selected rows") + "   (Ctrl+D)", null, (a, b) => DuplicateRows());
            m.Items.Add(Loc.T("Move up") + "   (Alt+Up)", null, (a, b) => MoveRows(-1));
            m.Items.Add(Loc.T("Move down") + "   (Alt+Down)", null, (a, b) => MoveRows(1));
            if (!manual)
            {
                m.Items.Add(Loc.T("Add a provisional sum"), null, (a, b) => AddManualRow("provisional"));
                m.Items.Add(Loc.T("Add a prime cost sum"), null, (a, b) => AddManualRow("pcsum"));
            }
            m.Items.Add(Loc.T("Paste from Excel / Word") + "   (Ctrl+V)", null, (a, b) => PasteCells());
            // Enabled only when the row the menu was opened on is a data row.
            m.Items.Add(Loc.T("Delete the selected rows") + "   (Ctrl + -)", null, (a, b) => DeleteRows()).Enabled = at != null && at.Tag is Core.BoqRow;
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Loc.T("Add a bill / category..."), null, (a, b) =>
            {
                string t = Ask(Loc.T("New bill / category"), Loc.T("Name (e.g. Landscaping, Kitchen works, 32 Exterior improvements)"), "");
                if (string.IsNullOrEmpty(t)) return;
                // Leading number ("32 ") becomes that bill's code; otherwise the name is the code.
                string code = t;
                int sp = t.IndexOf(' ');
                string name = t;
                if (sp > 0 && sp <= 4 && char.IsDigit(t[0])) { code = t.Substring(0, sp); name = t.Substring(sp + 1).Trim(); }
                var r = rep.AddManual("");
                r.Section = code;
                r.Title = name;
                r.Desc = Loc.T("New item");
                rep.Rebuild();
                Fill();
                UpdateInfo();
                Focus(r);
                if (undo != null) undo.Track();
            });
            if (bill != null)
            {
                m.Items.Add(Loc.T("Rename this bill") + "  (" + billName + ")...", null, (a, b) =>
                {
                    // Ask returns null only on cancel, so an empty title is accepted. The title is
                    // stored by code in rep.BillTitles and copied to your own rows in that bill.
                    string t = Ask(Loc.T("Rename the bill"), Loc.T("New name"), billName);
                    if (t == null) return;
                    rep.BillTitles[bill] = t;
                    foreach (var row in rep.Pool)
                        if (row.Manual && row.Section == bill) row.Title = t;
                    rep.Rebuild();
                    Fill();
                    UpdateInfo();
                    if (undo != null) undo.Track();
                });
                m.Items.Add(Loc.T("Delete this bill and its rows") + "  (" + billName + ")", null, (a, b) =>
                {
                    if (MessageBox.Show(this, string.Format(Loc.T("Delete the bill \"{0}\" with all its rows? (Ctrl+Z brings it back)"), billName), "Pelvatra", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // Every row of the bill, model or manual, is marked removed. Ctrl+Z brings
                    // them back through Restore.
                    foreach (var row in rep.Rows)
                        if (row.Bill == bill) rep.Removed.Add(row.Id);
                    rep.Rebuild();
                    Fill();
                    UpdateInfo();
                    if (undo != null) undo.Track();
                });
                // Move the selected own rows to another bill.
                var sel = new List<Core.BoqRow>();
                foreach (DataGridViewRow gr in grid.SelectedRows)
                {
                    var r = gr.Tag as Core.BoqRow;
                    if (r != null && r.Manual && string.IsNullOrEmpty(r.Kind)) sel.Add(r);
                }
                if (sel.Count > 0)
                {
                    var mv = new ToolStripMenuItem(Loc.T("Move the selected rows to"));
                    var seen = new List<string>();
                    foreach (var r in rep.Rows)
                    {
                        if (seen.Contains(r.Bill) || r.Bill == bill) continue;
                        seen.Add(r.Bill);
                        string code = r.Bill;
                        string title = r.BillTitle;
                        // code and title are fresh locals in each pass, so each item moves the
                        // rows to its own bill. The label shows the code alone when the title is
                        // the same.
                        mv.DropDownItems.Add(title == code ? code : code + "  " + title, null, (a, b) =>
                        {
                            foreach (var x in sel) { x.Section = code; x.Title = title; }
                            rep.Rebuild();
                            Fill();
                            UpdateInfo();
                            if (undo != null) undo.Track();
                        });
                    }
                    if (mv.DropDownItems.Count > 0) m.Items.Add(mv);
                }
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Loc.T("Insert a column left"), null, (a, b) => InsertColumn(true));
            m.Items.Add(Loc.T("Insert a column right"), null, (a, b) => InsertColumn(false));
            if (rep.ExtraCols.Count > 0)
            {
                var subR = new ToolStripMenuItem(Loc.T("Rename a column"));
                var subD = new ToolStripMenuItem(Loc.T("Delete a column"));
                foreach (var name in rep.ExtraCols)
                {
                    string col = name;
                    subR.DropDownItems.Add(col, null, (a, b) =>
                    {
                        string t = Ask(Loc.T("Rename the column"), Loc.T("New name"), col);
                        // Accepted only when the new name is non-empty, different and not already
                        // a custom column. Stored values move to the new key.
                        if (!string.IsNullOrEmpty(t) && t != col && !rep.ExtraCols.Contains(t))
                        {
                            rep.ExtraCols[rep.ExtraCols.IndexOf(col)] = t;
                            foreach (var r in rep.Pool)
                            {
                                string v;
                                if (r.Extra.TryGetValue(col, out v)) { r.Extra.Remove(col); r.Extra[t] = v; }
                            }
                            ExtraColumns();
                            Fill();
                            if (undo != null) undo.Track();
                        }
                    });
                    // Deletes the column and its values without asking. Ctrl+Z restores them.
                    subD.DropDownItems.Add(col, null, (a, b) =>
                    {
                        rep.ExtraCols.Remove(col);
                        foreach (var r in rep.Pool) r.Extra.Remove(col);
                        ExtraColumns();
                        Fill();
                        if (undo != null) undo.Track();
                    });
                }
                m.Items.Add(subR);
                m.Items.Add(subD);
            }
            var sub = new ToolStripMenuItem(Loc.T("Show / hide columns"));
            for (int k = 0; k < Hideable.Length; k++)
            {
                if (manual && HideCol[k] == CCount) continue;   // unused in a manual bill
                string nm = Hideable[k];
                var it = new ToolStripMenuItem(Loc.T(nm)) { Checked = !rep.HiddenCols.Contains(nm), CheckOnClick = false };
                it.Click += (a, b) =>
                {
                    // Toggles the name: Remove returns false when the name is absent, and it is
                    // then added.
                    if (!rep.HiddenCols.Remove(nm)) rep.HiddenCols.Add(nm);
                    ExtraColumns();
                    if (undo != null) undo.Track();
                };
                sub.DropDownItems.Add(it);
            }
            m.Items.Add(sub);
            return m;
        }

        // Add a row to the given bill, or to the last bill when none is given.
        private void AddRowIn(string bill)
        {
            // Unlike InsertRow, a row that goes to the last bill takes only its code, not its
            // title.
            var r = rep.AddManual("");
            if (bill != null)
            {
                r.Section = bill;
                var host = rep.Rows.Find(x => x.Bill == bill);
                if (host != null) r.Title = host.BillTitle;
            }
            else if (rep.Rows.Count > 0) r.Section = rep.Rows[rep.Rows.Count - 1].Bill;
            rep.Rebuild();
            Fill();
            UpdateInfo();
            Focus(r);
            if (undo != null) undo.Track();
        }

        private void Focus(Core.BoqRow r)
        {
            foreach (DataGridViewRow gr in grid.Rows)
                if (gr.Tag == r) { try { grid.CurrentCell = gr.Cells[CDesc]; grid.BeginEdit(true); } catch { } break; }
        }

        private string Ask(string title, string label, string value)
        {
            using (var f = new Form())
            {
                Theme.Hook(f);
                f.Text = "Pelvatra - " + title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowIcon = false;
                f.Font = new Font("Segoe UI", 9.5f);
                f.BackColor = Bg;
                f.ClientSize = new Size(HiDpi.P(440), HiDpi.P(160));
                var lt = new Label { Text = title, Font = new Font("Georgia", 13f), AutoSize = true, Location = new Point(HiDpi.P(18), HiDpi.P(12)) };
                var ll = new Label { Text = label, AutoSize = true, ForeColor = Muted, Location = new Point(HiDpi.P(18), HiDpi.P(46)), MaximumSize = new Size(HiDpi.P(400), 0) };
                var tb = new TextBox { Text = value ?? "", Location = new Point(HiDpi.P(18), HiDpi.P(72)), Width = HiDpi.P(404), BorderStyle = BorderStyle.FixedSingle };
                var ok = new PillButton { Text = Loc.T("OK"), Size = new Size(HiDpi.P(96), HiDpi.P(34)), Location = new Point(HiDpi.P(326), HiDpi.P(112)), Fill = Ink, TextColor = Cream };
                var cancel = new PillButton { Text = Loc.T("Cancel"), Size = new Size(HiDpi.P(96), HiDpi.P(34)), Location = new Point(HiDpi.P(220), HiDpi.P(112)), Fill = Bg, TextColor = Ink, Border = LineC };
                ok.Click += (a, b) => { f.DialogResult = DialogResult.OK; f.Close(); };
                cancel.Click += (a, b) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
                f.KeyPreview = true;
                f.KeyDown += (o, e) =>
                {
                    // KeyPreview lets the form see Enter and Escape before the text box does.
                    if (e.KeyCode == Keys.Enter) { f.DialogResult = DialogResult.OK; f.Close(); }
                    else if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); }
                };
                f.Controls.AddRange(new Control[] { lt, ll, tb, ok, cancel });
                f.Shown += (a, b) => { tb.Focus(); tb.SelectAll(); };
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        private bool DeleteRows()
        {
            var list = SelectedItems();
            if (list.Count == 0) return false;
            foreach (var r in list) rep.Removed.Add(r.Id);
            rep.Rebuild();
            Fill();
            UpdateInfo();
            undo.Track();
            return true;
        }

        // Ctrl+Z / Ctrl+Y / Delete / Ctrl+V / Ctrl++ / Ctrl+- / Ctrl+D / Alt+Up / Alt+Down
        // act on the table; while a cell or a text box is being edited they are left
        // to the editor.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // "Typing" covers an open cell editor, any focused text box and the currency box. The
            // shortcuts are then left to that control, so Ctrl+Z undoes text there instead of
            // table changes.
            bool typing = (grid != null && grid.IsCurrentCellInEditMode)
                       || ActiveControl is TextBoxBase || (tCurrency != null && tCurrency.Focused);
            if (undo != null && !typing)
            {
                switch (keyData)
                {
                    case Keys.Control | Keys.Z: undo.Back(); return true;
                    case Keys.Control | Keys.Y:
                    case Keys.Control | Keys.Shift | Keys.Z: undo.Forward(); return true;
                    case Keys.Delete:
                        // Whole rows selected from their headers are deleted, while a cell
                        // selection is only emptied. When neither acts, the key falls through to
                        // the base handling.
                        if (WholeRowsSelected() ? DeleteRows() : ClearCells()) return true;
                        break;
                }
                switch (keyData)
                {
                    case Keys.Control | Keys.V: PasteCells(); return true;
                    case Keys.Control | Keys.Add:
                    case Keys.Control | Keys.Oemplus:
                    case Keys.Control | Keys.Shift | Keys.Oemplus: InsertRow(false); return true;
                    case Keys.Control | Keys.Subtract:
                    case Keys.Control | Keys.OemMinus: DeleteRows(); return true;
                    case Keys.Control | Keys.D: DuplicateRows(); return true;
                    case Keys.Alt | Keys.Up: MoveRows(-1); return true;
                    case Keys.Alt | Keys.Down: MoveRows(1); return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void UpdateTotal()
        {
            // Totals come from Core.BoqTotals.Of. The summary line lists measured work, then sums
            // when they are nonzero and each percentage above zero. A rate per m² is added when
            // both the floor area and the grand total are positive. For example, a grand total of
            // 500000 over 250 m² adds "2000 / m²" in the style's money format.
            var t = Core.BoqTotals.Of(rep, rep.Settings);
            var st = rep.Settings;
            // Money figures use the style's thousands/decimal marks (.NET formats by culture).
            Func<double, string> m = v => style.Money(v, rep.Currency);
            var parts = new List<string> { Loc.T("Measured work") + " " + m(t.Measured) };
            if (t.Sums != 0) parts.Add(Loc.T("sums") + " " + m(t.Sums));
            if (st.Prelims > 0) parts.Add(Loc.T("preliminaries") + " " + st.Prelims.ToString("0.#") + "%");
            if (st.Contingency > 0) parts.Add(Loc.T("contingency") + " " + st.Contingency.ToString("0.#") + "%");
            if (st.Overheads > 0) parts.Add(Loc.T("overheads and profit") + " " + st.Overheads.ToString("0.#") + "%");
            if (st.Tax > 0) parts.Add((string.IsNullOrEmpty(st.TaxName) ? Loc.T("tax") : st.TaxName) + " " + st.Tax.ToString("0.#") + "%");
            if (rep.FloorArea > 0 && t.Grand > 0) parts.Add(m(t.Grand / rep.FloorArea) + " / m²");
            lblSum.Text = string.Join("   ·   ", parts.ToArray());
            lblTotal.Text = Loc.T("Grand total") + "  " + m(t.Grand);
        }

        private void Export(string kind)
        {
            if (!TrialQuota.MayExportBoq(this, kind)) return;      // export allowance
            bool xlsx = kind == "xlsx", pdf = kind == "pdf";
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = xlsx ? "Excel workbook (*.xlsx)|*.xlsx" : pdf ? "PDF (*.pdf)|*.pdf" : "CSV (*.csv)|*.csv";
                string name = string.IsNullOrEmpty(rep.Project) ? "Project" : rep.Project;
                foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
                sfd.FileName = name + " - BOQ " + rep.Date + (xlsx ? ".xlsx" : pdf ? ".pdf" : ".csv");
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Model-bill rates are stored before writing, as on close.
                    if (!manual) Core.BoqRates.Remember(rep.Pool);
                    Cursor = Cursors.WaitCursor;
                    try
                    {
                        if (xlsx) Core.BoqExport.Xlsx(rep, sfd.FileName);
                        else if (pdf) BoqPdf.Export(rep, sfd.FileName);
                        else Core.BoqExport.Csv(rep, sfd.FileName);
                    }
                    finally { Cursor = Cursors.Default; }
                    // Usage is counted only after a successful write. The file is then opened with
                    // its associated program, and a failure to open it is ignored.
                    TrialQuota.Used1(this, "boq");
                    try { Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true }); } catch { }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Could not save the file: " + ex.Message, "Pelvatra");
                }
            }
        }

        /// <summary>
        /// Colours of the window around the grid. The grid's own colours come from the table style
        /// in ApplyStyle. EditBack tints the cells that can be edited.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(250, 249, 245), Side = Color.FromArgb(243, 241, 235), LineC = Color.FromArgb(226, 223, 214),
            Ink = Color.FromArgb(24, 24, 22), Muted = Color.FromArgb(122, 118, 108), Gold = Color.FromArgb(184, 151, 95), Cream = Color.FromArgb(244, 239, 230),
            EditBack = Color.FromArgb(40, 38, 33);
        /// <summary>
        /// Parallel to HideCol: Hideable[k] is the name kept in rep.HiddenCols for the built-in
        /// column at index HideCol[k].
        /// </summary>
        private static readonly string[] Hideable = { "Count", "Bill", "Unit", "Net qty", "Waste %" };
        private static readonly int[] HideCol = { CCount, CBill, CUnit, CNet, CWaste };

        // Tag of a bill's total row.
        private class BillTotal
        {
            /// <summary>
            /// Bill code whose amounts RefreshMoney sums into this row.
            /// </summary>
            public string Bill;
        }

        // Tag of a bill's header row.
        private class BillHead
        {
            /// <summary>
            /// Bill code that BillOf reports for a header row.
            /// </summary>
            public string Bill;
        }
    }
}
