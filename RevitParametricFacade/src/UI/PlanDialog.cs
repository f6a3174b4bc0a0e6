/*
 * Collects a floor-plan boundary, a room list and build options, and shows five candidate layouts
 * from PlanModel.Layouts as thumbnails above a large 2D or extruded 3D view of the chosen one. The
 * basis object carries what no control edits (boundary, base height, level, chosen scheme, seed),
 * and Read merges it with the current control values into a fresh PlanParameters. Generated
 * layouts are cached under a serialized copy of those parameters, and every room edit also clears
 * layoutKey. OnChanged refreshes panel visibility, the area summary and the info line. OnAccept
 * stores the final parameters in Result, and SetBoundary lets the caller replace the boundary
 * while the dialog is open.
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
    /// The automatic floor-plan generator. Left to right: the boundary
    /// (picked or typed), the rooms (typed or taken from a standard
    /// programme), and five candidate layouts shown at once with their
    /// scores — the user picks the plan they want and only that one is built.
    /// </summary>
    public class PlanDialog : DialogBase
    {
        /// <summary>
        /// Set only by OnAccept, from Read(); stays null until the dialog is accepted or the select
        /// bar's callback runs.
        /// </summary>
        public PlanParameters Result;
        /// <summary>
        /// Holds the values the controls do not edit: Boundary, BaseZ, LevelId, Scheme and Seed,
        /// plus the starting values copied into the controls; its Rooms list is replaced on accept.
        /// </summary>
        private readonly PlanParameters basis;

        private ComboBox cProg, cExt, cInt, cFloor, cEntrance;
        private NumericUpDown nCorr, nHeight, nW, nD;
        private NumericUpDown nDoorW, nEntW, nWinW, nSill, nWinGap;
        private CheckBox chkDoors, chkWin, chkRooms, chkFloor, chk3D, chkOpen3D, chkOpen, chkOpenK;
        private DataGridView grid;
        private Label sumLbl;

        // layouts cached for Draw(): regenerating them on every repaint would
        // search from scratch each time
        private List<PlanLayout> layouts = new List<PlanLayout>();
        /// <summary>
        /// Serialized parameters of the last generated set; setting it to null makes the next
        /// Layouts() call search again.
        /// </summary>
        private string layoutKey;
        private readonly Orbit orbit = new Orbit();
        /// <summary>
        /// Screen rectangles of the thumbnails, written by Draw and hit-tested by
        /// Preview.MouseClick; a slot is only rewritten when a layout is drawn in it.
        /// </summary>
        private RectangleF[] thumbs = new RectangleF[5];

        /// <summary>
        /// The index of each name is the PlanZone value: FillGrid looks names up with (int)r.Zone
        /// and ReadGrid casts the matched index back, so this order must follow the enum.
        /// </summary>
        private static readonly string[] ZoneNames =
            { "Public", "Private", "Service", "Wet", "Circulation" };

        /// <summary>
        /// True while code itself changes rows, so CellValueChanged and UserDeletedRow do not treat
        /// a programmatic fill as a user edit that resets the programme choice.
        /// </summary>
        private bool gridBusy;

        protected override bool WidePreview { get { return true; } }
        // the toggles switch panels on and off — snapshotting the controls
        // and putting them back would build the wrong set of panels
        protected override bool SnapshotControls { get { return false; } }

        public PlanDialog(PlanParameters init, List<string> wallTypes,
                          List<string> floorTypes, string title)
            : base(title ?? "Auto Floor Plans",
                   "A boundary and a list of rooms give five layouts · pick one and it is built in Revit with walls, doors, windows and rooms",
                   "Build the plan")
        {
            // A null init gets default parameters; an empty room list is seeded with new PlanRoom
            // copies of the three-bedroom programme, so editing them leaves the shared programme
            // entries unchanged.
            basis = init ?? new PlanParameters();
            if (basis.Rooms.Count == 0)
                foreach (PlanRoom r in PlanModel.Programmes["Apartment · 3 bedrooms"])
                    basis.Rooms.Add(new PlanRoom { Name = r.Name, Area = r.Area, Zone = r.Zone });

            // OnAccept runs before closing, so Result already holds the current settings when the
            // dialog returns DialogResult.Yes.
            SelectBar("Select the boundary (floor or room)", "", delegate
            {
                OnAccept();
                DialogResult = DialogResult.Yes;
                Close();
            });
            // Needs basis to be set first, because the status text comes from basis.Boundary.
            UpdateStatus();

            // ---------- 1 · Boundary ----------
            Panel bnd = Section("1 · Boundary");
            // Width and depth are only used when no boundary is picked; OnChanged hides both once
            // basis.Boundary has points.
            nW = Num(bnd, "Width when nothing is selected (m)", 4, 200, 1, 0.5M);
            nD = Num(bnd, "Depth when nothing is selected (m)", 4, 200, 1, 0.5M);
            cEntrance = Combo(bnd, "Entrance side",
                new[] { "Bottom (south in the plan)", "Top (north in the plan)" }, true);

            // ---------- 2 · Rooms ----------
            Panel rms = Section("2 · Rooms");
            // Index 0, "My list", means the rows were edited by hand; the named programmes follow
            // from index 1.
            var programmes = new List<string> { "My list" };
            programmes.AddRange(PlanModel.Programmes.Keys);
            cProg = Combo(rms, "Start from", programmes.ToArray(), true);

            grid = new DataGridView
            {
                BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false, AllowUserToAddRows = true,
                AllowUserToDeleteRows = true, AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false, GridColor = LineC,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = 26,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Font = new Font("Segoe UI", 8.5f)
            };
            grid.RowTemplate.Height = 22;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Side;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 240, 236);
            grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Loc.T("Room"), FillWeight = 52, SortMode = DataGridViewColumnSortMode.NotSortable });
            var colArea = new DataGridViewTextBoxColumn
                { HeaderText = "m²", FillWeight = 20, SortMode = DataGridViewColumnSortMode.NotSortable };
            colArea.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(colArea);
            var colZone = new DataGridViewComboBoxColumn
                { HeaderText = Loc.T("Zone"), FillWeight = 34, FlatStyle = FlatStyle.Flat,
                  DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing };
            foreach (string z in ZoneNames) colZone.Items.Add(Loc.T(z));
            grid.Columns.Add(colZone);
            // Swallows grid data errors, such as a zone cell value the combo column cannot show,
            // instead of letting the grid raise an exception.
            grid.DataError += delegate(object o, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            // Any user edit marks the list as custom by returning the programme combo to "My
            // list", and drops the cached layouts.
            grid.CellValueChanged += delegate
            {
                if (gridBusy) return;
                cProg.SelectedIndex = 0;
                layoutKey = null;
                Changed();
            };
            grid.UserDeletedRow += delegate
            {
                if (gridBusy) return;
                layoutKey = null;
                Changed();
            };
            // A combo cell normally commits only when focus leaves it; committing while it is
            // dirty makes a zone change raise CellValueChanged at once.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            AddRow(rms, grid, 230);
            Buttons(rms, "+  Add a room", delegate { AddRoom(); },
                         "Delete the room", delegate { DeleteRoom(); });
            Buttons(rms, "Duplicate", delegate { DuplicateRoom(); },
                         "Delete all", delegate
            {
                // With AllowUserToAddRows the blank new-row placeholder always counts, so more
                // than one row means at least one real room.
                if (grid.Rows.Count > 1 && MessageBox.Show(this,
                        Loc.T("Delete every room in the list?"), "Pelvatra",
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    FillGrid(new List<PlanRoom>());
                    cProg.SelectedIndex = 0;
                    layoutKey = null;
                    Changed();
                }
            });
            // Delete clears the row under the current cell — the same thing
            // the Delete button does. While a name is being typed it edits the
            // text cursor instead.
            grid.KeyDown += delegate(object o, KeyEventArgs e)
            {
                // Outside edit mode Delete removes the room; inside, the key stays with the text
                // being edited.
                if (e.KeyCode == Keys.Delete && !grid.IsCurrentCellInEditMode)
                {
                    DeleteRoom();
                    e.Handled = true;
                }
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(Loc.T("Delete the room"), null, delegate { DeleteRoom(); });
            menu.Items.Add(Loc.T("Duplicate"), null, delegate { DuplicateRoom(); });
            menu.Items.Add(Loc.T("Add a room"), null, delegate { AddRoom(); });
            grid.ContextMenuStrip = menu;
            // right-clicking a row should act on it, like a left click would
            grid.CellMouseDown += delegate(object o, DataGridViewCellMouseEventArgs e)
            {
                // Moves the current cell to the clicked one, so the context menu's Delete and
                // Duplicate act on the right-clicked row rather than the earlier selection.
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            };
            sumLbl = Note(rms, "", 34);

            // ---------- 3 · Layout ----------
            Panel lay = Section("3 · Layout");
            nCorr = Num(lay, "Corridor width (m)", 0.9M, 4, 2, 0.05M);
            chkOpen = Check(lay, "Open living and dining (no walls)");
            chkOpenK = Check(lay, "Kitchen open to them too");
            // Seed goes into Read() and so into the cache key; a new seed always regenerates,
            // while Scheme keeps the same thumbnail slot selected.
            Buttons(lay, "Other arrangements", delegate { basis.Seed = basis.Seed + 1; layoutKey = null; Changed(); },
                         "First arrangement", delegate { basis.Seed = 0; layoutKey = null; Changed(); });
            Note(lay, Loc.T("Click one of the five plans at the top of the preview to choose it."), 34);
            chk3D = Check(lay, "Show in 3D (drag to turn)");

            // ---------- 4 · Build in Revit ----------
            Panel bld = Section("4 · Build in Revit");
            nHeight = Num(bld, "Wall height (m)", 2.2M, 12, 2, 0.1M);
            List<string> walls = wallTypes != null && wallTypes.Count > 0
                ? wallTypes : new List<string> { "Generic - 200mm" };
            cExt = Combo(bld, "Exterior walls", walls.ToArray(), true);
            cInt = Combo(bld, "Inner walls", walls.ToArray(), true);
            chkDoors = Check(bld, "Doors (rooms and entrance)");
            nDoorW = Num(bld, "Door width (m)", 0.6M, 2.5M, 2, 0.05M);
            nEntW = Num(bld, "Entrance door width (m)", 0.7M, 3.5M, 2, 0.05M);
            chkWin = Check(bld, "Windows in the outside walls");
            nWinW = Num(bld, "Window width (m)", 0.4M, 6, 2, 0.1M);
            nSill = Num(bld, "Sill height (m)", 0, 2.5M, 2, 0.05M);
            nWinGap = Num(bld, "Windows every (m, 0 = one per wall)", 0, 12, 1, 0.5M);
            chkRooms = Check(bld, "Revit rooms with their names");
            chkFloor = Check(bld, "Floor slab");
            List<string> floors = floorTypes != null && floorTypes.Count > 0
                ? floorTypes : new List<string> { "Generic 300mm" };
            cFloor = Combo(bld, "Floor type", floors.ToArray(), true);
            chkOpen3D = Check(bld, "Open the 3D view when it is built");

            // Skipped while controls are being filled and for "My list"; any other choice replaces
            // the grid with that programme.
            cProg.SelectedIndexChanged += delegate
            {
                if (Loading || cProg.SelectedIndex <= 0) return;
                LoadProgramme((string)cProg.SelectedItem);
            };

            // clicking a thumbnail chooses that plan
            Preview.MouseClick += delegate(object o, MouseEventArgs e)
            {
                // In 3D mode clicks below the thumbnail row belong to the orbit drag and are
                // ignored; a hit on a thumbnail makes its index the chosen scheme.
                if (chk3D.Checked && e.Y > thumbs[0].Bottom + 4) return;
                for (int i = 0; i < thumbs.Length; i++)
                    if (thumbs[i].Contains(e.Location))
                    { basis.Scheme = i; Changed(); return; }
            };
            // Turning the 3D view only repaints; it does not go through Changed, so the summary
            // and layouts are not recomputed.
            orbit.Attach(Preview); orbit.Changed += delegate { Redraw(); };

            // Loading stays set while the controls are filled, so the programme handler above does
            // not reload the grid.
            Loading = true;
            Set(nW, basis.Width);
            Set(nD, basis.Depth);
            cEntrance.SelectedIndex = basis.EntranceTop ? 1 : 0;
            Set(nCorr, basis.Corridor);
            Set(nHeight, basis.WallHeight);
            Pick(cExt, basis.ExteriorType, "Exterior");
            Pick(cInt, basis.InteriorType, "Interior");
            int fl = floors.IndexOf(basis.FloorType);
            cFloor.SelectedIndex = fl >= 0 ? fl : 0;
            chkOpen.Checked = basis.OpenLiving;
            chkOpenK.Checked = basis.OpenKitchen;
            Set(nDoorW, basis.DoorWidth);
            Set(nEntW, basis.EntranceWidth);
            Set(nWinW, basis.WindowWidth);
            Set(nSill, basis.SillHeight);
            Set(nWinGap, basis.WindowSpacing);
            chkDoors.Checked = basis.Doors;
            chkWin.Checked = basis.Windows;
            chkRooms.Checked = basis.MakeRooms;
            chkFloor.Checked = basis.Floor;
            chkOpen3D.Checked = basis.Open3D;
            // The combo is set to "My list" before the grid is filled from basis.Rooms, because
            // the incoming rooms may not match any programme.
            cProg.SelectedIndex = 0;
            FillGrid(basis.Rooms);
        }

        // ---------------- the rooms table ----------------
        private static void Pick(ComboBox c, string name, string hint)
        {
            // An exact name match wins (the last one, since the loop does not stop); failing that,
            // the first item containing the hint, ignoring case; otherwise item 0. Example: with
            // "Generic - 200mm" and "Exterior - Brick", asking for a missing name with hint
            // "Exterior" selects index 1.
            int i = -1;
            for (int j = 0; j < c.Items.Count; j++) if ((string)c.Items[j] == name) i = j;
            if (i < 0)
                for (int j = 0; j < c.Items.Count; j++)
                    if (((string)c.Items[j]).IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) { i = j; break; }
            c.SelectedIndex = Math.Max(0, i);
        }

        /// <summary>
        /// Unknown names do nothing; known programmes are copied room by room before filling the
        /// grid, so edits never touch PlanModel.Programmes.
        /// </summary>
        private void LoadProgramme(string name)
        {
            PlanRoom[] programme;
            if (!PlanModel.Programmes.TryGetValue(name, out programme)) return;
            var copy = new List<PlanRoom>();
            foreach (PlanRoom r in programme)
                copy.Add(new PlanRoom { Name = r.Name, Area = r.Area, Zone = r.Zone });
            FillGrid(copy);
            layoutKey = null;
            Changed();
        }

        /// <summary>
        /// New rooms start as "Room", 12 m², Private zone (ZoneNames[1]); gridBusy keeps the Add
        /// from firing the edit handler, and the edit start is wrapped so a refused BeginEdit does
        /// not stop the update.
        /// </summary>
        private void AddRoom()
        {
            gridBusy = true;
            int row;
            try { row = grid.Rows.Add(Loc.T("Room"), "12", Loc.T(ZoneNames[1])); }
            finally { gridBusy = false; }
            try { grid.CurrentCell = grid.Rows[row].Cells[0]; grid.BeginEdit(true); }
            catch { }
            cProg.SelectedIndex = 0;
            layoutKey = null;
            Changed();
        }

        /// <summary>Remove the row under the current cell.</summary>
        private void DeleteRoom()
        {
            if (grid.CurrentCell == null) return;
            int row = grid.CurrentCell.RowIndex;
            // The new-row placeholder cannot be removed, so a current cell on it does nothing.
            if (row < 0 || row >= grid.Rows.Count || grid.Rows[row].IsNewRow) return;
            // Ends any pending cell edit first, so the grid is not in edit mode when its row is
            // removed.
            try { grid.EndEdit(); } catch { }
            gridBusy = true;
            try { grid.Rows.RemoveAt(row); }
            finally { gridBusy = false; }
            // Rows.Count - 2 is the last real row, because the placeholder is last. Example: 3
            // rooms plus placeholder, deleting row 2 leaves Count 3, so min(2, 1) selects row 1.
            if (grid.Rows.Count > 1)
                try { grid.CurrentCell = grid.Rows[Math.Min(row, grid.Rows.Count - 2)].Cells[0]; }
                catch { }
            cProg.SelectedIndex = 0;
            layoutKey = null;
            Changed();
        }

        /// <summary>Make a second copy of the room under the current cell.</summary>
        private void DuplicateRoom()
        {
            if (grid.CurrentCell == null) return;
            int row = grid.CurrentCell.RowIndex;
            if (row < 0 || row >= grid.Rows.Count || grid.Rows[row].IsNewRow) return;
            DataGridViewRow src = grid.Rows[row];
            gridBusy = true;
            // The copy goes directly below its source, carrying the three cell values as they are.
            try { grid.Rows.Insert(row + 1, src.Cells[0].Value, src.Cells[1].Value, src.Cells[2].Value); }
            finally { gridBusy = false; }
            cProg.SelectedIndex = 0;
            layoutKey = null;
            Changed();
        }

        private void FillGrid(List<PlanRoom> rooms)
        {
            gridBusy = true;
            try
            {
                grid.Rows.Clear();
                foreach (PlanRoom r in rooms)
                    grid.Rows.Add(Loc.T(r.Name), r.Area.ToString("0.#"), Loc.T(ZoneNames[(int)r.Zone]));
            }
            finally { gridBusy = false; }
        }

        private List<PlanRoom> ReadGrid()
        {
            var rooms = new List<PlanRoom>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                string name = Convert.ToString(row.Cells[0].Value);
                double area;
                // Commas become points and parsing uses the invariant culture, so "9,5" and "9.5"
                // both read as 9.5; rows whose area does not parse or is zero or negative are left
                // out entirely.
                if (!double.TryParse(Convert.ToString(row.Cells[1].Value).Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out area) || area <= 0)
                    continue;
                string zone = Convert.ToString(row.Cells[2].Value);
                // Matches either the localised or the English zone name; a cell matching neither
                // falls back to Private (index 1).
                int z = 1;
                for (int i = 0; i < ZoneNames.Length; i++)
                    if (Loc.T(ZoneNames[i]) == zone || ZoneNames[i] == zone) z = i;
                rooms.Add(new PlanRoom
                {
                    Name = string.IsNullOrEmpty(name) ? "Room" : name,
                    Area = area, Zone = (PlanZone)z
                });
            }
            return rooms;
        }

        // ---------------- parameters ----------------
        private PlanParameters Read()
        {
            // Builds a new object on each call: rooms come from the grid, boundary, level, scheme
            // and seed from basis, everything else from the controls.
            return new PlanParameters
            {
                Rooms = ReadGrid(), Boundary = basis.Boundary,
                BaseZ = basis.BaseZ, LevelId = basis.LevelId,
                Scheme = basis.Scheme, Seed = basis.Seed,
                Corridor = (double)nCorr.Value, WallHeight = (double)nHeight.Value,
                ExteriorType = (string)cExt.SelectedItem,
                InteriorType = (string)cInt.SelectedItem,
                Doors = chkDoors.Checked, Windows = chkWin.Checked,
                MakeRooms = chkRooms.Checked, Floor = chkFloor.Checked,
                Open3D = chkOpen3D.Checked, OpenLiving = chkOpen.Checked, OpenKitchen = chkOpenK.Checked,
                DoorWidth = (double)nDoorW.Value, EntranceWidth = (double)nEntW.Value,
                WindowWidth = (double)nWinW.Value, SillHeight = (double)nSill.Value,
                WindowSpacing = (double)nWinGap.Value,
                FloorType = (string)cFloor.SelectedItem,
                Width = (double)nW.Value, Depth = (double)nD.Value,
                EntranceTop = cEntrance.SelectedIndex == 1
            };
        }

        /// <summary>
        /// Only boundary, base height and level are taken from cap; all other settings keep their
        /// current values.
        /// </summary>
        public void SetBoundary(PlanParameters cap)
        {
            basis.Boundary = cap.Boundary;
            basis.BaseZ = cap.BaseZ;
            basis.LevelId = cap.LevelId;
            layoutKey = null;
            UpdateStatus();
            Changed();
        }

        private void UpdateStatus()
        {
            // With no boundary the status explains the fallback rectangle and shows no area.
            if (basis.Boundary.Count == 0)
            {
                SelectStatus(Loc.T("Nothing selected: a rectangle of the size below is used (at the project origin)"), false);
                return;
            }
            // The signed area's sign depends on the outline's winding, so its absolute value is
            // shown.
            double a = Math.Abs(SketchModel.SignedArea(PlanModel.Outline(basis)));
            SelectStatus("✓  " + Loc.T("Boundary") + "  ·  " + a.ToString("#,0.0") + " m²", true);
        }

        // ---------------- layouts ----------------
        private List<PlanLayout> Layouts()
        {
            // Scheme is zeroed before building the key, so picking another thumbnail does not
            // count as a change and reuse the cached five layouts.
            PlanParameters p = Read();
            p.Scheme = 0;
            string key = SettingsStore.Serialize(p);
            if (key != layoutKey)
            {
                layouts = PlanModel.Layouts(p);
                layoutKey = key;
            }
            return layouts;
        }

        protected override bool OnGo()
        {
            // Blocks the build until at least one row has a positive, parseable area.
            if (ReadGrid().Count > 0) return true;
            MessageBox.Show(this, Loc.T("Add at least one room to the list."), "Pelvatra");
            return false;
        }

        protected override bool CanBuildLive()
        {
            // wait until there is something to build
            return ReadGrid().Count > 0;
        }

        /// <summary>
        /// basis keeps the accepted room list, so it holds the same rows as Result.
        /// </summary>
        protected override void OnAccept()
        {
            Result = Read();
            basis.Rooms = Result.Rooms;
        }

        protected override void OnChanged()
        {
            // Width and depth only matter without a boundary; the other sizes only when their
            // feature is switched on.
            Vis(nW, basis.Boundary.Count == 0);
            Vis(nD, basis.Boundary.Count == 0);
            Vis(cFloor, chkFloor.Checked);
            Vis(chkOpenK, chkOpen.Checked);
            Vis(nDoorW, chkDoors.Checked);
            Vis(nEntW, chkDoors.Checked);
            Vis(nWinW, chkWin.Checked);
            Vis(nSill, chkWin.Checked);
            Vis(nWinGap, chkWin.Checked);

            List<PlanRoom> rooms = ReadGrid();
            double want = 0;
            foreach (PlanRoom r in rooms) want += r.Area;
            // want is the total requested area, avail the outline's absolute area. The factor
            // shown is avail × 0.88 / want, e.g. 100 m² available and 110 m² wanted gives 0.80; it
            // is left off when want is zero, avoiding a division by zero.
            double avail = Math.Abs(SketchModel.SignedArea(PlanModel.Outline(Read())));
            sumLbl.Text = rooms.Count + " " + Loc.T("rooms") + "  ·  " + want.ToString("#,0") + " m² " + Loc.T("wanted")
                + "  ·  " + avail.ToString("#,0") + " m² " + Loc.T("available")
                + (want > 0 ? "  ·  " + Loc.T("rooms are scaled") + " × "
                    + (avail * 0.88 / want).ToString("0.00") : "");

            List<PlanLayout> sch = Layouts();
            // Scheme can point past the end when fewer than five layouts come back; the info line
            // is then empty.
            var cur = basis.Scheme < sch.Count ? sch[basis.Scheme] : null;
            Info.Text = cur == null ? ""
                : Loc.T(cur.Name) + "  ·  " + Loc.T("score") + " " + cur.Score.ToString("0")
                  + "  ·  " + cur.Cells.Count + " " + Loc.T("spaces") + "  ·  " + cur.Doors.Count + " " + Loc.T("doors")
                  + "  ·  " + cur.Windows.Count + " " + Loc.T("windows")
                  + (string.IsNullOrEmpty(cur.Notes) ? "" : "  ·  " + Loc.T(cur.Notes));
        }

        /// <summary>
        /// Reports the full current parameters, serialized, to the base class.
        /// </summary>
        protected override string ExtraState()
        {
            return SettingsStore.Serialize(Read());
        }

        // ---------------- drawing ----------------
        private static Color ZoneColor(PlanZone z)
        {
            // Circulation and any other value fall to the default grey.
            switch (z)
            {
                case PlanZone.Public:  return Color.FromArgb(240, 214, 170);
                case PlanZone.Private: return Color.FromArgb(190, 214, 232);
                case PlanZone.Service: return Color.FromArgb(214, 226, 190);
                case PlanZone.Wet:     return Color.FromArgb(176, 222, 222);
                default:               return Color.FromArgb(232, 230, 224);
            }
        }

        private void DrawPlan(Graphics g, PlanLayout L, RectangleF box, bool labels)
        {
            // The drawing extent comes from wall endpoints only; with no walls the box stays
            // inverted (minX > maxX) and nothing is drawn.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (PlanWall w in L.Walls)
                foreach (Pt2 p in new[] { w.A, w.B })
                {
                    if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                }
            if (minX > maxX) return;
            // One scale for both axes keeps proportions, and the plan is centred in the box with Y
            // flipped so plan Y points up. Example: box 200×100 px, plan 20×8 m gives sc = min(10,
            // 12.5) = 10, no horizontal margin and a 10 px vertical one.
            double sc = Math.Min(box.Width / (maxX - minX), box.Height / (maxY - minY));
            float ox = box.X + (float)((box.Width - (maxX - minX) * sc) / 2.0);
            float oy = box.Bottom - (float)((box.Height - (maxY - minY) * sc) / 2.0);
            Func<Pt2, PointF> P = q => new PointF(ox + (float)((q.X - minX) * sc), oy - (float)((q.Y - minY) * sc));

            // cells
            foreach (PlanCell c in L.Cells)
            {
                // All loops of a cell go into one path; under the path's default alternate fill
                // mode a nested loop is left unfilled, as a hole.
                using (var path = new GraphicsPath())
                {
                    foreach (List<Pt2> loop in c.Loops)
                    {
                        var pts = new PointF[loop.Count];
                        for (int i = 0; i < pts.Length; i++) pts[i] = P(loop[i]);
                        path.AddPolygon(pts);
                    }
                    using (var b = new SolidBrush(ZoneColor(c.Zone)))
                        g.FillPath(b, path);
                }
            }
            // walls
            float extW = labels ? 3.2f : 2f, intW = labels ? 1.8f : 1.1f;
            using (var ext = new Pen(Color.FromArgb(50, 50, 50), extW))
            using (var intr = new Pen(Color.FromArgb(70, 70, 70), intW))
                foreach (PlanWall w in L.Walls)
                    g.DrawLine(w.Exterior ? ext : intr, P(w.A), P(w.B));
            // A door is marked by a 0.9 m wide ellipse in the background colour laid over the wall
            // line; the swing arc is drawn only in the large view.
            float door = (float)(0.9 * sc);
            using (var gap = new SolidBrush(Color.FromArgb(250, 250, 248)))
            using (var arc = new Pen(Color.FromArgb(150, 120, 90), 1f))
            {
                foreach (PlanDoor d in L.Doors)
                {
                    PointF p = P(d.At);
                    var rect = new RectangleF(p.X - door / 2, p.Y - door / 2, door, door);
                    g.FillEllipse(gap, p.X - door / 2, p.Y - intW * 2, door, intW * 4);
                    if (labels) g.DrawArc(arc, rect, 0, 90);
                }
                using (var win = new Pen(Color.FromArgb(90, 160, 210), labels ? 3f : 2f))
                    foreach (PlanDoor d in L.Windows)
                    {
                        PointF p = P(d.At);
                        // The window direction starts from the AlongU axis and is replaced by the
                        // direction of the nearest wall, so windows on sloped walls follow them;
                        // the mark runs 0.6 m each side of the point.
                        Pt2 dIr = d.AlongU ? new Pt2(1, 0) : new Pt2(0, 1);
                        PlanWall seg = null; double bd = double.MaxValue;
                        foreach (PlanWall w in L.Walls)
                        {
                            double t, dd = SketchModel.SegDist(d.At, w.A, w.B, out t);
                            if (dd < bd) { bd = dd; seg = w; }
                        }
                        if (seg != null)
                        {
                            double sdx = seg.B.X - seg.A.X, sdy = seg.B.Y - seg.A.Y;
                            double sl = Math.Sqrt(sdx * sdx + sdy * sdy);
                            if (sl > 0) dIr = new Pt2(sdx / sl, sdy / sl);
                        }
                        PointF a = P(new Pt2(d.At.X - dIr.X * 0.6, d.At.Y - dIr.Y * 0.6));
                        PointF b = P(new Pt2(d.At.X + dIr.X * 0.6, d.At.Y + dIr.Y * 0.6));
                        g.DrawLine(win, a, b);
                    }
            }
            // Thumbnails stop here; room names and areas appear only in the large view.
            if (!labels) return;
            using (var f = new Font("Segoe UI", 8f))
            using (var f2 = new Font("Segoe UI", 7f))
            using (var inkB = new SolidBrush(Color.FromArgb(40, 40, 40)))
            using (var mutB = new SolidBrush(Color.FromArgb(110, 110, 110)))
                foreach (PlanCell c in L.Cells)
                {
                    if (c.Loops.Count == 0) continue;
                    // The centroid of a concave room can fall outside it; the first vertex is used
                    // instead.
                    Pt2 cc = SketchModel.Centroid(c.Loops[0]);
                    if (!SketchModel.Inside(c.Loops[0], cc)) cc = c.Loops[0][0];
                    PointF pc = P(cc);
                    string nm = Loc.T(c.Name), ar = c.Area.ToString("0.0") + " m²";
                    // keep the text inside the room; anything that does not fit
                    // is dropped rather than drawn on top of a neighbour
                    var shape = c.Loops[0];
                    var px = new PointF[shape.Count];
                    for (int i = 0; i < px.Length; i++) px[i] = P(shape[i]);
                    float minPx = float.MaxValue, minPy = float.MaxValue, maxPx = float.MinValue, maxPy = float.MinValue;
                    foreach (PointF q in px)
                    {
                        minPx = Math.Min(minPx, q.X); minPy = Math.Min(minPy, q.Y);
                        maxPx = Math.Max(maxPx, q.X); maxPy = Math.Max(maxPy, q.Y);
                    }
                    // The room's pixel bounding box, inset by 4 px each side. Taller than 26 px,
                    // the name goes in the top half and the area in the bottom; otherwise only one
                    // line is attempted, the area being tried only when the name does not fit.
                    var area = new RectangleF(minPx + 4, minPy + 4, maxPx - minPx - 8, maxPy - minPy - 8);
                    var top = new RectangleF(area.X, area.Y, area.Width, area.Height / 2);
                    var bot = new RectangleF(area.X, area.Y + area.Height / 2, area.Width, area.Height / 2);
                    if (area.Height > 26)
                    {
                        SketchCanvas.FitText(g, nm, top, new PointF(pc.X, top.Bottom - 7), inkB, Color.Transparent);
                        SketchCanvas.FitText(g, ar, bot, new PointF(pc.X, bot.Top + 7), mutB, Color.Transparent);
                    }
                    else if (!SketchCanvas.FitText(g, nm, area, pc, inkB, Color.Transparent))
                        SketchCanvas.FitText(g, ar, area, pc, mutB, Color.Transparent);
                }
        }

        protected override void Draw(Graphics g, int w, int h)
        {
            using (var bg = new SolidBrush(Color.FromArgb(250, 250, 248)))
                g.FillRectangle(bg, 0, 0, w, h);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            List<PlanLayout> sch = Layouts();

            // five thumbnails
            float tw = (w - 72) / 5f, th = Math.Min(110, tw * 0.75f);
            using (var f = new Font("Segoe UI", 7.5f))
            using (var ink = new SolidBrush(Color.FromArgb(70, 70, 70)))
            {
                for (int i = 0; i < 5 && i < sch.Count; i++)
                {
                    var box = new RectangleF(12 + i * (tw + 12), 10, tw, th);
                    thumbs[i] = box;
                    using (var b = new SolidBrush(i == basis.Scheme ? Color.FromArgb(232, 244, 240) : Color.White))
                        g.FillRectangle(b, box);
                    using (var pen = new Pen(i == basis.Scheme ? Color.FromArgb(40, 120, 96) : Color.FromArgb(220, 220, 214), i == basis.Scheme ? 2f : 1f))
                        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    DrawPlan(g, sch[i], new RectangleF(box.X + 6, box.Y + 6, box.Width - 12, box.Height - 24), false);
                    string cap = (i + 1) + ". " + Loc.T(sch[i].Name) + "  ·  " + sch[i].Score.ToString("0");
                    g.DrawString(cap, f, ink, new RectangleF(box.X + 4, box.Bottom - 17, box.Width - 8, 16));
                }
            }
            // A scheme beyond the layouts returned leaves only the thumbnails.
            if (basis.Scheme >= sch.Count) return;
            PlanLayout cur = sch[basis.Scheme];
            // The main view starts 30 px below the thumbnail row and fills the rest of the
            // preview.
            var main = new RectangleF(24, th + 30, w - 48, h - th - 46);

            if (!chk3D.Checked)
            {
                DrawPlan(g, cur, main, true);
                return;
            }

            // the same plan raised into a wall stub, with a floor slab
            var scene = new Scene3D();
            double wh = (double)nHeight.Value;
            foreach (PlanCell c in cur.Cells)
                foreach (List<Pt2> loop in c.Loops)
                {
                    var ring = new List<Pt2>(loop);
                    if (SketchModel.SignedArea(ring) < 0) ring.Reverse();
                    scene.Extrude(ring, -0.05, 0, ZoneColor(c.Zone));
                }
            scene.MarkUnderlay();
            foreach (PlanWall w2 in cur.Walls)
            {
                double dx = w2.B.X - w2.A.X, dy = w2.B.Y - w2.A.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Exterior walls are drawn 0.3 m thick and interior 0.12 m; zero-length walls are
                // skipped before their direction is normalised.
                double half = w2.Exterior ? 0.15 : 0.06;
                if (len < 1e-6) continue;
                // The offset is the wall's left normal times half the thickness. Example: an
                // exterior wall from (0,0) to (4,0) gives (0, 0.15), so the box is (0,0.15),
                // (0,−0.15), (4,−0.15), (4,0.15).
                double nxm = -dy / len * half, nym = dx / len * half;
                var ring = new List<Pt2> {
                    new Pt2(w2.A.X + nxm, w2.A.Y + nym), new Pt2(w2.A.X - nxm, w2.A.Y - nym),
                    new Pt2(w2.B.X - nxm, w2.B.Y - nym), new Pt2(w2.B.X + nxm, w2.B.Y + nym) };
                if (SketchModel.SignedArea(ring) < 0) ring.Reverse();
                scene.Extrude(ring, 0, wh, Color.FromArgb(236, 234, 228));
            }

            var orb = orbit;
            // The scene is rendered into a bitmap the size of the main area, at least 1×1 px,
            // using the orbit's azimuth and elevation, then drawn at the main area's corner and
            // disposed.
            var img = new Bitmap(Math.Max(1, (int)main.Width), Math.Max(1, (int)main.Height));
            using (Graphics ig = Graphics.FromImage(img))
            {
                ig.Clear(Color.FromArgb(250, 250, 248));
                scene.LightSheet = true;
                scene.Render(ig, img.Width, img.Height, orb.Az, orb.El);
            }
            g.DrawImage(img, new RectangleF(main.X, main.Y, img.Width, img.Height));
            img.Dispose();
        }
    }
}
