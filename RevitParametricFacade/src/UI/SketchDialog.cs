/*
 * Lets the user draw 2D shapes on a canvas, give each shape a height and a base, choose how Revit
 * should build them, and optionally see them as a 3D scene. The constructor builds three control
 * sections, lays the drawing canvas and a tool bar over the preview area, and wires canvas, list
 * and number-box events so edits pass between them in both directions. A syncing flag stops the
 * list and number boxes from writing back into the shapes while they are being refreshed. LoadP
 * copies starting parameters into the controls, Read gathers them back into a new
 * SketchParameters, and OnAccept stores that as Result. OnChanged pushes control values onto the
 * canvas and shows only the options that fit the chosen output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RevitParametricFacade.Core;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>Sketch to 3D · draw a floor plan in 2D (lines, arcs, splines, free curves), give every
    /// shape a height, see the parts in 3D, then have Revit make it. 3D is where it is displayed, not
    /// how you draw it.</summary>
    public class SketchDialog : DialogBase
    {
        /// <summary>
        /// Filled only by OnAccept, through Read, so it holds copies of the shapes rather than the
        /// canvas's own objects.
        /// </summary>
        public SketchParameters Result;
        /// <summary>
        /// The starting parameters, or a new default set when none is given; also holds the
        /// insertion point that SetBase updates and Read copies out.
        /// </summary>
        readonly SketchParameters basis;
        public bool PickAgain;

        readonly SketchCanvas canvas = new SketchCanvas();
        ComboBox cTool, cOutput, cWall, cFloor, cMat;
        NumericUpDown nGrid, nHeight, nBase, nFloorH;
        CheckBox chkSnap, chkOrtho, chk3D, chkRoof, chkMassFloors;
        ListBox list;
        Label totals;
        /// <summary>
        /// True while FillList or SyncSelection writes into the list and number boxes, so their
        /// change handlers do not feed those values back into the shapes.
        /// </summary>
        bool syncing;
        /// <summary>
        /// True only when the title is exactly "Edit sketch"; LoadP then opens on the Select tool.
        /// </summary>
        readonly bool editing;
        readonly Orbit orbit = new Orbit();

        /// <summary>
        /// Same order as ToolNames, so a cTool index maps straight to a tool here; OnChanged reads
        /// it by index and the bar's Picked handler looks the tool up the other way.
        /// </summary>
        static readonly SketchTool[] Tools = { SketchTool.Polyline, SketchTool.Arcs, SketchTool.Rectangle,
                                               SketchTool.Circle, SketchTool.Spline, SketchTool.Freehand, SketchTool.Select };
        static readonly string[] ToolNames = { "Lines (click points, click the first point to close)",
                                               "Arcs (point, point, then the arc's middle)",
                                               "Rectangle (two corners)", "Circle (centre, radius)",
                                               "Spline (smooth curve through points)", "Freehand (draw with the mouse)",
                                               "Select and edit points" };
        /// <summary>
        /// Shape k is coloured Palette[k % 7] on the canvas and in 3D, so colours repeat from the
        /// eighth shape on.
        /// </summary>
        static readonly Color[] Palette = new Color[]
        {
            Color.FromArgb(150, 186, 200), Color.FromArgb(214, 178, 110), Color.FromArgb(170, 200, 150),
            Color.FromArgb(205, 150, 140), Color.FromArgb(180, 160, 210), Color.FromArgb(220, 210, 150),
            Color.FromArgb(140, 200, 190)
        };
        /// <summary>
        /// Same order as the cOutput items; Out and LoadP translate between the combo index and the
        /// output kind through this array.
        /// </summary>
        static readonly SketchOutput[] OutMap = { SketchOutput.GenericModel, SketchOutput.Mass,
                                                  SketchOutput.WallsAndFloors, SketchOutput.FloorsEveryLevel };

        protected override bool WidePreview { get { return true; } }
        protected override bool SnapshotControls { get { return false; } }

        /// <summary>
        /// A null title gives "Sketch to 3D" with a Create button; only the title "Edit sketch"
        /// turns the button into Update.
        /// </summary>
        public SketchDialog(SketchParameters init, List<MaterialInfo> mats, List<string> wallTypes,
                            List<string> floorTypes, string title)
            : base(title ?? "Sketch to 3D",
                   "Draw in plan, give each shape a height · lines, arcs, splines and free curves · live areas",
                   title == "Edit sketch" ? "Update" : "Create", mats)
        {
            basis = init ?? new SketchParameters();
            editing = title == "Edit sketch";
            SelectStatus(Loc.T("The drawing's 0,0 goes to the point you pick"), true);

            // ---- 1 · Draw -----------------------------------------------------------------------------
            Panel c = Section("1 · Draw");
            cTool = Combo(c, "Tool", ToolNames, true);
            nGrid = Num(c, "Snap grid (m)", 0, 50, 2, 0.05M);
            chkSnap = Check(c, "Snap to the grid and to points");
            chkOrtho = Check(c, "Ortho (straight lines only; Shift = once)");
            chk3D = Check(c, "Show in 3D (drag to turn)");
            Note(c, Loc.T("Wheel = zoom · right drag = pan · Enter = finish open line · Esc = cancel · " +
                "Select: drag nodes, double-click an edge = add a node, double-click a node or Delete = remove it"), 62);

            // ---- 2 · Shapes ---------------------------------------------------------------------------
            Panel d = Section("2 · Shapes");
            list = AddRow(d, new ListBox { BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false,
                                           Font = new Font("Segoe UI", 9f) }, 120, null);
            nHeight = Num(d, "Height of the selected shape (m)", 0.1M, 1000, 2, 0.5M);
            nBase = Num(d, "Starts at (m above the level)", -100, 1000, 2, 0.5M);
            Buttons(d, "Delete shape", () => canvas.DeleteSelected(), "Zoom to all", () => canvas.ZoomExtents());
            totals = Note(d, "", 34);

            // ---- 3 · Make in Revit --------------------------------------------------------------------
            Panel e = Section("3 · Make in Revit");
            cOutput = Combo(e, "Make", new[] { "Generic Model · editable extrusions",
                                               "Mass · editable forms (mass floors)",
                                               "Walls and floor slabs",
                                               "Floor slabs on every floor" }, true);
            nFloorH = Num(e, "Floor height (m)", 2, 10, 2, 0.1M);
            // A null or empty type list becomes a single "(default)" entry, so LoadP always has an
            // item to select.
            cWall = Combo(e, "Wall type", (wallTypes ?? new List<string>()).Count > 0 ? wallTypes.ToArray()
                                                                                      : new[] { "(default)" }, true);
            cFloor = Combo(e, "Floor type", (floorTypes ?? new List<string>()).Count > 0 ? floorTypes.ToArray()
                                                                                         : new[] { "(default)" }, true);
            chkRoof = Check(e, "Flat roof slab on top");
            chkMassFloors = Check(e, "Add mass floors on the project levels");
            cMat = MaterialCombo(e, "Mass material (type parameter)");

            // ---- canvas + draw bar on the picture side ------------------------------------------------
            Control pic = Preview.Parent;
            canvas.Dock = DockStyle.Fill;
            // The bar lists the tools in its own order, which differs from Tools, so picking on it
            // is mapped back through Array.IndexOf.
            DrawBar bar = new DrawBar(canvas, new[] { SketchTool.Select, SketchTool.Polyline, SketchTool.Spline,
                                                      SketchTool.Arcs, SketchTool.Freehand, SketchTool.Rectangle,
                                                      SketchTool.Circle });
            bar.Picked += t =>
            {
                // Keeps the Tool combo in step with the bar; a tool missing from Tools leaves the
                // combo as it is.
                int i = Array.IndexOf(Tools, t);
                if (i >= 0 && i < cTool.Items.Count) cTool.SelectedIndex = i;
                // Drawing needs the flat canvas, and OnChanged hides the canvas while 3D is
                // checked, so picking a tool switches 3D off.
                if (chk3D != null && chk3D.Checked) chk3D.Checked = false;
                canvas.Tool = t;
                canvas.Focus();
                bar.Invalidate();
            };
            pic.Controls.Add(bar);
            bar.SendToBack();
            cTool.SelectedIndexChanged += (a, b) => bar.Invalidate();
            pic.Controls.Add(canvas);
            canvas.BringToFront();

            // Shape k is labelled k + 1 to match the 1-based numbering in the list.
            canvas.ColorFor = (s, k) => Palette[k % Palette.Length];
            // Closed shapes show area and height, open lines only their length.
            canvas.LabelFor = (s, k) => (k + 1) + "  ·  " +
                                        (s.Closed ? SketchModel.Area(s).ToString("#,0.0") + " m²  ·  h " + s.Height.ToString("0.#")
                                                  : SketchModel.Perimeter(s).ToString("0.0") + " m");
            canvas.ShapesChanged += () => { FillList(); Changed(); };
            canvas.SelectionChanged += () => SyncSelection();
            canvas.BeforeEdit += () => { };
            canvas.ShapeMenu += (k, at) => ShapeMenus.Common(canvas, k, () => { FillList(); SyncSelection(); Changed(); })
                                                     .Show(canvas, at);

            // Skipped while syncing so that refilling the list in code does not move the canvas
            // selection.
            list.SelectedIndexChanged += (a, b) =>
            { if (!syncing) { canvas.Selected = list.SelectedIndex; canvas.Invalidate(); SyncSelection(); } };
            nHeight.ValueChanged += (a, b) =>
            {
                // Ignored while syncing or loading so values placed by SyncSelection are not
                // written back; the list is refilled because its rows show each shape's height.
                if (!syncing && !Loading && canvas.Selected >= 0)
                { canvas.Shapes[canvas.Selected].Height = (double)nHeight.Value; FillList(); canvas.Invalidate(); }
            };
            nBase.ValueChanged += (a, b) =>
            {
                if (!syncing && !Loading && canvas.Selected >= 0)
                { canvas.Shapes[canvas.Selected].Base = (double)nBase.Value; FillList(); canvas.Invalidate(); }
            };

            orbit.Attach(Preview);
            orbit.Changed += () => Redraw();

            LoadP(basis);
        }

        void LoadP(SketchParameters p)
        {
            // The previous Loading value is saved and restored so a LoadP run while something else
            // is loading does not end that state early.
            bool was = Loading;
            Loading = true;
            canvas.Shapes.Clear();
            // Clones keep canvas edits away from the caller's shapes until Read makes fresh
            // copies.
            foreach (SketchShape sh in p.Shapes) canvas.Shapes.Add(sh.Clone());
            Set(nGrid, p.GridStep);
            // Snap and ortho are not stored in the parameters; every load resets them to snap on,
            // ortho off.
            chkSnap.Checked = true;
            chkOrtho.Checked = false;
            // An output missing from OutMap gives index -1, which Math.Max turns into 0, Generic
            // Model.
            cOutput.SelectedIndex = Math.Max(0, Array.IndexOf(OutMap, p.Output));
            Set(nFloorH, p.FloorHeight);
            if (editing)
            {
                // editing a sketch: open on the Select tool so dragging edits the outline, not adds to it
                int sel = Array.IndexOf(Tools, SketchTool.Select);
                if (sel >= 0 && sel < cTool.Items.Count) cTool.SelectedIndex = sel;
            }
            // A stored wall type not in the list gives -1 and falls back to the first entry; the
            // floor type works the same way.
            int wi = cWall.Items.IndexOf(p.WallType);
            cWall.SelectedIndex = Math.Max(0, wi);
            int fi = cFloor.Items.IndexOf(p.FloorType);
            cFloor.SelectedIndex = Math.Max(0, fi);
            chkRoof.Checked = p.RoofSlab;
            chkMassFloors.Checked = p.MassFloors;
            SelectMaterial(cMat, p.MassMaterial);
            // Loading is put back before the list, selection and change refreshes run.
            Loading = was;
            FillList();
            SyncSelection();
            canvas.ZoomExtents();
            Changed();
        }

        /// <summary>
        /// An empty combo selection becomes "" rather than null; the insertion point is taken from
        /// basis because no control holds it.
        /// </summary>
        SketchParameters Read()
        {
            var p = new SketchParameters
            {
                Output = Out(),
                FloorHeight = (double)nFloorH.Value,
                WallType = cWall.SelectedItem as string ?? "",
                FloorType = cFloor.SelectedItem as string ?? "",
                RoofSlab = chkRoof.Checked,
                MassFloors = chkMassFloors.Checked,
                MassMaterial = MatName(cMat),
                GridStep = (double)nGrid.Value,
                BaseX = basis.BaseX, BaseY = basis.BaseY, BaseZ = basis.BaseZ
            };
            foreach (SketchShape s in canvas.Shapes) p.Shapes.Add(s.Clone());
            return p;
        }

        /// <summary>
        /// Stored on basis so the next Read, and so the accepted Result, carries the picked point.
        /// </summary>
        public void SetBase(double x, double y, double z)
        {
            basis.BaseX = x; basis.BaseY = y; basis.BaseZ = z;
            SelectStatus("✓  " + Loc.T("Insertion point picked"), true);
            Changed();
        }

        protected override void OnAccept() { Result = Read(); }

        SketchOutput Out()
        {
            int i = cOutput.SelectedIndex;
            // No selection or an out-of-range index falls back to Generic Model.
            return i < 0 || i >= OutMap.Length ? SketchOutput.GenericModel : OutMap[i];
        }

        protected override bool CanBuildLive()
        {
            // True for any closed shape; with Walls and floors even an open line is enough. An
            // empty canvas gives false.
            foreach (SketchShape s in canvas.Shapes)
                if (s.Closed || Out() == SketchOutput.WallsAndFloors) return true;
            return false;
        }

        protected override bool OnGo()
        {
            // Building is refused with a message when CanBuildLive finds nothing to make.
            if (CanBuildLive()) return true;
            MessageBox.Show(this, Loc.T("Draw at least one closed shape first (click the first point again to close it)."),
                            "Pelvatra");
            return false;
        }

        void FillList()
        {
            syncing = true;
            try
            {
                list.BeginUpdate();
                list.Items.Clear();
                // fp sums the areas of closed shapes; gfa adds each area times
                // SketchParameters.Floors for the current floor height, so an area of 100 with
                // Floors giving 4 adds 400.
                double fp = 0, gfa = 0;
                double fh = (double)nFloorH.Value;
                for (int i = 0; i < canvas.Shapes.Count; i++)
                {
                    SketchShape s = canvas.Shapes[i];
                    string kind = Loc.T(s.Kind == SketchKind.Circle ? "Circle"
                                   : s.Kind == SketchKind.Spline ? "Spline" : (s.Closed ? "Polygon" : "Open line"));
                    if (s.Closed)
                    {
                        double a = SketchModel.Area(s);
                        fp += a;
                        gfa += a * SketchParameters.Floors(s, fh);
                        list.Items.Add((i + 1) + "  " + kind + "  ·  " + a.ToString("#,0.0") + " m²  ·  h " +
                                       s.Height.ToString("0.##") + " m");
                    }
                    else list.Items.Add((i + 1) + "  " + kind + "  ·  " + SketchModel.Perimeter(s).ToString("0.0") + " m");
                }
                list.EndUpdate();
                // Rebuilding the list drops its selection, so the canvas selection is put back
                // when it is still in range, else none.
                list.SelectedIndex = canvas.Selected < list.Items.Count ? canvas.Selected : -1;
                totals.Text = canvas.Shapes.Count + " " + Loc.T("shapes") + "  ·  " + Loc.T("Footprint") + " " +
                              fp.ToString("#,0.0") + " m²  ·  GFA ≈ " + gfa.ToString("#,0") + " m²";
            }
            finally { syncing = false; }
        }

        void SyncSelection()
        {
            syncing = true;
            try
            {
                int i = canvas.Selected;
                list.SelectedIndex = (i >= 0 && i < list.Items.Count) ? i : -1;
                // The number boxes are disabled when no shape is selected, and only then left
                // holding stale values.
                bool any = i >= 0 && i < canvas.Shapes.Count;
                nHeight.Enabled = nBase.Enabled = any;
                if (any) { Set(nHeight, canvas.Shapes[i].Height); Set(nBase, canvas.Shapes[i].Base); }
            }
            finally { syncing = false; }
        }

        protected override void OnChanged()
        {
            // With no tool selected the index -1 becomes 0, the Lines tool.
            canvas.Tool = Tools[Math.Max(0, cTool.SelectedIndex)];
            canvas.GridStep = (double)nGrid.Value;
            canvas.Snap = chkSnap.Checked;
            canvas.Ortho = chkOrtho.Checked;
            canvas.Cursor = canvas.Tool == SketchTool.Select ? Cursors.Default : Cursors.Cross;
            // The canvas covers the preview; hiding it when 3D is on lets Draw's scene show.
            canvas.Visible = !chk3D.Checked;

            SketchOutput o = Out();
            // Mass and Generic Model get the material combo; the two slab outputs get the floor
            // type instead.
            bool generic = o == SketchOutput.Mass || o == SketchOutput.GenericModel;
            Vis(cWall, o == SketchOutput.WallsAndFloors);
            Vis(chkRoof, o == SketchOutput.WallsAndFloors);
            Vis(cFloor, !generic);
            Vis(nFloorH, true);
            Vis(chkMassFloors, o == SketchOutput.Mass);
            Vis(cMat, generic);
            canvas.AllowOpen = true;

            FillList();
            // Open lines are counted separately because only wall output builds them.
            int closed = 0;
            foreach (SketchShape s in canvas.Shapes) if (s.Closed) closed++;
            Info.Text = closed + " " + Loc.T("closed shapes") +
                        (canvas.Shapes.Count > closed ? "  ·  " + (canvas.Shapes.Count - closed) +
                                                        " " + Loc.T("open lines (walls only)") : "");
        }

        protected override string ExtraState()
        {
            // Only the shapes are serialized, as the canvas's own objects without cloning;
            // RestoreExtra reads back the same shape list.
            var p = new SketchParameters();
            foreach (SketchShape s in canvas.Shapes) p.Shapes.Add(s);
            return SettingsStore.Serialize(p);
        }

        protected override void RestoreExtra(string state)
        {
            SketchParameters p = SettingsStore.Deserialize<SketchParameters>(state);
            if (p == null) return;
            canvas.Shapes.Clear();
            canvas.Shapes.AddRange(p.Shapes);
            // The selection is cleared because the old index may not fit the restored shapes.
            canvas.Selected = -1;
            FillList();
            SyncSelection();
            canvas.Invalidate();
        }

        /// <summary>
        /// Returns false with nothing selected so the base class can treat the key as unhandled.
        /// </summary>
        protected override bool DeleteSelected() { if (canvas.Selected < 0) return false; canvas.DeleteSelected(); return true; }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // the canvas owns Esc / Enter / Delete / Backspace while the drawing is on screen
            if (canvas.Visible && (keyData == Keys.Escape || keyData == Keys.Enter ||
                keyData == Keys.Delete || keyData == Keys.Back)
                && !(ActiveControl is TextBoxBase || ActiveControl is NumericUpDown)
                && canvas.HandleKey(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>3D view of the drawing: each closed shape as a solid (or as a stack of floor slabs
        /// for floors on every level), each open line as a wall. Only drawn when 3D is switched on.</summary>
        protected override void Draw(Graphics g, int w, int h)
        {
            // Draws nothing unless 3D is on; the canvas is shown instead.
            if (!chk3D.Checked) return;

            SketchParameters p = Read();
            var s3 = new Scene3D();
            // R is half the side of the ground square: at least 10, else 1.2 times the largest
            // absolute outline coordinate, so a point at (30, -5) gives R = 36.
            double R = 10;
            foreach (SketchShape sh in p.Shapes)
                foreach (Pt2 q in SketchModel.Outline(sh, 1))
                    R = Math.Max(R, Math.Max(Math.Abs(q.X), Math.Abs(q.Y)) * 1.2);
            // the drawing plane
            s3.Face(new[] { new P3(-R, -R, 0), new P3(R, -R, 0), new P3(R, R, 0), new P3(-R, R, 0) },
                    Color.FromArgb(70, 72, 70), true);
            s3.MarkUnderlay();

            for (int i = 0; i < p.Shapes.Count; i++)
            {
                SketchShape sh = p.Shapes[i];
                List<Pt2> o = SketchModel.Outline(sh, 0.5);
                // Outlines with fewer than two points cannot form a face and are skipped.
                if (o.Count < 2) continue;
                Color color = Palette[i % Palette.Length];
                if (sh.Closed && o.Count >= 3)
                {
                    // A negative signed area means the points run the other way; reversing gives
                    // every extruded outline the same winding.
                    if (SketchModel.SignedArea(o) < 0) o.Reverse();
                    if (p.Output == SketchOutput.FloorsEveryLevel)
                    {
                        // Draws a 0.25-thick slab at base + k times the floor height for k = 0 to
                        // n, stopping once above the top; with base 0, height 9, floor height 3
                        // and Floors giving 3, slabs sit at 0, 3, 6 and 9, the 1e-6 margin keeping
                        // the one at the top.
                        int n = (int)SketchParameters.Floors(sh, p.FloorHeight);
                        for (int k = 0; k <= n; k++)
                        {
                            double z = sh.Base + k * p.FloorHeight;
                            if (z > sh.Base + sh.Height + 1e-6) break;
                            s3.Extrude(o, z, z + 0.25, color);
                        }
                    }
                    else s3.Extrude(o, sh.Base, sh.Base + sh.Height, color);
                }
                else
                    // open line · a wall, drawn as a thin ribbon
                    for (int k = 0; k + 1 < o.Count; k++)
                        s3.Face(new[] { new P3(o[k].X, o[k].Y, sh.Base), new P3(o[k + 1].X, o[k + 1].Y, sh.Base),
                                        new P3(o[k + 1].X, o[k + 1].Y, sh.Base + sh.Height),
                                        new P3(o[k].X, o[k].Y, sh.Base + sh.Height) }, color, true);
            }
            // The view angles come from the orbit, which the Preview drag updates and which
            // redraws on change.
            s3.Render(g, w, h, orbit.Az, orbit.El, false, 36f);
        }
    }

    public class SketchDim
    {
        public List<float[]> Segs = new List<float[]>();
        public List<string> Texts = new List<string>();
        public bool Spot;
    }

    public class SketchItem
    {
        public float[] Pts;
        public float Depth;
        public byte Kind;
    }
}
