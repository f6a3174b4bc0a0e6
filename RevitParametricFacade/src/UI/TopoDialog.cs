/*
 * Collects the settings for seating picked elements on a gridded terrain with flat pads, and
 * previews the graded ground with its cut and fill. The field basis holds the terrain grid and the
 * pad list. The controls hold every other setting, and Read merges the two into a fresh
 * TopoParameters copy. Preview3D applies the element move to that copy, and Graded caches the
 * sites and graded grid against the serialized settings. OnChanged recomputes the volumes and
 * labels from that cache, and Draw renders the draped scene and the volume card from it. The pick
 * buttons store Result and close with DialogResult.Yes; SetTerrain, AddElements and SetTarget then
 * feed pick results back into basis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// What the user puts on the topography: pick the terrain, pick elements, each is
    /// levelled with a flat pad and the cut / fill of the whole package is totalled.
    /// Seeded from a previous run for editing.
    /// </summary>
    public class TopoDialog : DialogBase
    {
        /// <summary>
        /// Filled by OnAccept with a Read copy, both on the main accept and before each pick button
        /// closes the dialog, so it holds the on-screen settings at that moment.
        /// </summary>
        public TopoParameters Result;
        /// <summary>
        /// Holds the terrain grid, its ids and the pad list; the pick setters and the list buttons
        /// change it in place, while the numeric controls never write into it and only reach Result
        /// through Read.
        /// </summary>
        private readonly TopoParameters basis;

        private ComboBox cPlace;
        private NumericUpDown nOffset, nMargin, nBatter, nBatterCut, nFall, nDepth, nTerrace, nRetainMin, nWallT;
        private CheckBox chkMove, chkWalls;
        private ComboBox cEdge;
        private CheckBox chkMoveTo;
        private CheckBox chkOne;
        private CheckBox chkBaseBuild;
        private NumericUpDown nTX, nTY, nRot, nJoin, nBase, nBaseH, nSlab, nBaseWT;
        private ComboBox cAnchor;
        private Label lblWhere, lblBase;
        protected override bool WidePreview
        {
        	get { return true; }
        }
        /// <summary>What the user asked to pick in the viewport ("terrain" / "elements" / "point"),
        /// set before the dialog closes for the pick.</summary>
        public string PickWhat = "";
        /// <summary>
        /// Supplies the azimuth and elevation passed to Scene3D.Render; it is attached to the
        /// preview surface, and each of its changes triggers a redraw.
        /// </summary>
        private readonly Orbit orbit = new Orbit();
        private ListBox list;
        /// <summary>
        /// A null title falls back to "On Topography", and only the exact title "Edit topography"
        /// turns the accept button into "Update". All controls are built before LoadP runs, because
        /// LoadP and the OnChanged it leads to touch every one of them.
        /// </summary>
        public TopoDialog(TopoParameters init, string title)
            : base(title ?? "On Topography", "Masses, walls and floors sit on the terrain · flat pads with automatic cut and fill · moving an element re-grades the ground",
                   title == "Edit topography" ? "Update" : "Grade", null)
        {
            // A null init gives default parameters, so basis is never null and its Z and Pads can
            // be read directly.
            basis = init ?? new TopoParameters();
            // Each pick button calls OnAccept before closing, so Result keeps the current settings
            // through the pick; DialogResult.Yes tells the caller the close was for a pick, and
            // PickWhat says which.
            SelectBar("Select the terrain", "", delegate { PickWhat = "terrain"; OnAccept(); DialogResult = DialogResult.Yes; Close(); }, "Add elements", delegate { PickWhat = "elements"; OnAccept(); DialogResult = DialogResult.Yes; Close(); });
            UpdateStatus();

            Panel g1 = Section("1 · Elements on the terrain");
            // Row i of the list is basis.Pads[i]; FillList keeps that match, and both
            // RemoveSelected and the per-pad volumes rely on it.
            list = AddRow(g1, new ListBox { BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, Font = new Font("Segoe UI", 9f), SelectionMode = SelectionMode.MultiExtended }, 110);
            // Clearing empties basis.Pads itself, so the next Read, ExtraState and CanBuildLive
            // all see no elements.
            Buttons(g1, "Remove from the list", RemoveSelected, "Clear the list", delegate { basis.Pads.Clear(); FillList(); Changed(); });

            Panel g2 = Section("2 · Where on the terrain");
            chkMoveTo = Check(g2, "Move the elements to an exact point");
            Buttons(g2, "Pick the point on the terrain", delegate { PickWhat = "point"; OnAccept(); DialogResult = DialogResult.Yes; Close(); },
                        "Use where they are now", delegate { Pt2 a = TopoModel.AnchorOf(basis); bool s = Loading; Loading = true; Set(nTX, a.X); Set(nTY, a.Y); Loading = s; Changed(); });
            nTX = Num(g2, "X of the point (m, to the mm)", -1000000, 1000000, 3, 0.1m);
            nTY = Num(g2, "Y of the point (m, to the mm)", -1000000, 1000000, 3, 0.1m);
            // Index 0 (centre) or 1 (lower-left corner) is stored as p.Anchor; LoadP clamps any
            // stored value into that range.
            cAnchor = Combo(g2, "Which point of the elements goes there", new[] { "Their centre", "Their lower-left corner" }, true);
            nRot = Num(g2, "Turn them (°)", -360, 360, 2, 1m);
            lblWhere = Note(g2, "", 34);

            Panel g3 = Section("3 · Levels");
            // The selected index is cast straight to TopoPlace, so the order of PlaceNames must
            // follow the enum order.
            cPlace = Combo(g3, "Ground level used", PlaceNames, true);
            nOffset = Num(g3, "Building base above the ground (m)", -20, 20, 3, 0.05m);
            chkOne = Check(g3, "One building: all the elements move together by one height (the building never changes)");
            nJoin = Num(g3, "Elements closer than this share one pad (m)", 0, 50, 2, 0.5m);
            chkMove = Check(g3, "Move the elements onto their level");

            Panel gb = Section("4 · Basement (excavated under the building)");
            // Zero decimals keep the storey count whole; 0 means no basement, and OnChanged then
            // hides the storey height, slab and build options.
            nBase = Num(gb, "Basement storeys", 0, 8, 0, 1);
            nBaseH = Num(gb, "Storey height below ground (m)", 2.4m, 8, 2, 0.1m);
            nSlab = Num(gb, "Lowest slab + blinding (m)", 0.1m, 2, 2, 0.05m);
            chkBaseBuild = Check(gb, "Make the basement walls and slab in Revit");
            nBaseWT = Num(gb, "Basement wall thickness (m)", 0.15m, 1.2m, 2, 0.05m);
            lblBase = Note(gb, "", 34);

            Panel g4 = Section("5 · Cut and fill");
            // Index 0 is a batter slope, 1 retaining walls and 2 terraces; OnChanged shows the
            // slope, terrace and wall controls from this index.
            cEdge = Combo(g4, "Where the pad meets the ground", new[] { "A slope (batter) back to the ground", "Retaining walls (a vertical cut / fill)", "Terraces (stepped slope)" }, true);
            nMargin = Num(g4, "Flat pad around each element (m)", 0, 30, 2, 0.25m);
            nTerrace = Num(g4, "Terrace step height (m)", 0.2m, 6, 2, 0.1m);
            chkWalls = Check(g4, "Make the retaining walls in Revit (real walls)");
            nRetainMin = Num(g4, "No wall below this height (m)", 0, 5, 2, 0.05m);
            nWallT = Num(g4, "Wall thickness (m)", 0.1m, 1.5m, 2, 0.05m);
            nBatterCut = Num(g4, "Cut slope 1 : (run per 1 m height, firm ground 1.5)", 0.5m, 10, 1, 0.5m);
            nBatter = Num(g4, "Fill slope 1 : (run per 1 m height, compacted fill 2)", 0.5m, 10, 1, 0.5m);
            // Entered in percent but stored as a fraction: 2 % becomes Fall = 0.02 in Read, and
            // LoadP multiplies back by 100.
            nFall = Num(g4, "Pad falls away from the building (%)", 0, 10, 1, 0.5m);
            nDepth = Num(g4, "Lower the pad below the ground (m)", 0, 10, 2, 0.05m);
            Note(g4, Loc.T("Red = cut · blue = fill · only the ground around the buildings changes: the rest of the terrain, its streets and sub-divisions stay exactly as they were, and moving an element later re-grades it automatically"), 52);

            // The handler skips Changed while Loading is set, so LoadP's programmatic selection
            // does not refresh halfway through the load.
            cEdge.SelectedIndexChanged += delegate { if (!Loading) Changed(); };
            orbit.Attach(Preview);
            orbit.Changed += delegate { Redraw(); };
            // Runs last, once every control exists and the orbit is attached; its closing Changed
            // gives the first volumes and preview.
            LoadP(basis);
        }

        private void LoadP(TopoParameters p)
        {
            // The earlier flag is saved and restored rather than cleared, so a load inside another
            // guarded block leaves the outer state intact.
            bool prev = Loading; Loading = true;
            cPlace.SelectedIndex = (int)p.Place;
            Set(nOffset, p.Offset); Set(nMargin, p.Margin); Set(nBatter, p.Batter); Set(nBatterCut, p.BatterCut);
            Set(nFall, p.Fall * 100); Set(nDepth, p.PadDepth);
            chkMove.Checked = p.MoveElements;
            chkMoveTo.Checked = p.MoveTo;
            Set(nTX, p.TargetX); Set(nTY, p.TargetY);
            // Stored indices are clamped into the combo's range (0..1 here, 0..2 for the edge
            // below), so an out-of-range saved value cannot throw.
            cAnchor.SelectedIndex = Math.Max(0, Math.Min(1, p.Anchor));
            Set(nRot, p.Rotate);
            // Show where the elements are now when there is no explicit target yet.
            if (!p.MoveTo && p.Pads.Count > 0) { Pt2 a = TopoModel.AnchorOf(p); Set(nTX, a.X); Set(nTY, a.Y); }
            chkOne.Checked = p.OneBuilding;
            Set(nJoin, p.Join);
            Set(nBase, p.Basements); Set(nBaseH, p.BasementH); Set(nSlab, p.SlabT);
            chkBaseBuild.Checked = p.BasementBuild; Set(nBaseWT, p.BasementWallT);
            cEdge.SelectedIndex = Math.Max(0, Math.Min(2, p.Edge));
            Set(nTerrace, p.TerraceH);
            chkWalls.Checked = p.Walls;
            Set(nRetainMin, p.RetainMin);
            Set(nWallT, p.WallT);
            Loading = prev;
            // The list and refresh run after Loading is restored, so one full update follows the
            // whole load.
            FillList(); Changed();
        }

        private TopoParameters Read()
        {
            // The serialize/deserialize round trip gives a separate copy of basis, terrain and
            // pads included, so editing or moving p never changes basis. A null result falls back
            // to defaults.
            TopoParameters p = SettingsStore.Deserialize<TopoParameters>(SettingsStore.Serialize(basis)) ?? new TopoParameters();
            // Max(0, …) turns a combo with no selection (-1) into index 0; the anchor and edge
            // reads below do the same.
            p.Place = (TopoPlace)Math.Max(0, cPlace.SelectedIndex);
            p.Offset = (double)nOffset.Value; p.Margin = (double)nMargin.Value;
            p.Batter = (double)nBatter.Value; p.BatterCut = (double)nBatterCut.Value;
            p.Fall = (double)nFall.Value / 100.0; p.PadDepth = (double)nDepth.Value;
            p.MoveElements = chkMove.Checked;
            p.MoveTo = chkMoveTo.Checked; p.TargetX = (double)nTX.Value; p.TargetY = (double)nTY.Value; p.Anchor = Math.Max(0, cAnchor.SelectedIndex);
            p.Rotate = (double)nRot.Value;
            p.OneBuilding = chkOne.Checked; p.Join = (double)nJoin.Value;
            p.Basements = (int)nBase.Value; p.BasementH = (double)nBaseH.Value; p.SlabT = (double)nSlab.Value;
            p.BasementBuild = chkBaseBuild.Checked; p.BasementWallT = (double)nBaseWT.Value;
            p.Edge = Math.Max(0, cEdge.SelectedIndex); p.TerraceH = (double)nTerrace.Value;
            p.Walls = chkWalls.Checked; p.RetainMin = (double)nRetainMin.Value; p.WallT = (double)nWallT.Value;
            return p;
        }

        /// <summary>The settings as they are on screen, with the element move applied — what the preview draws.</summary>
        private TopoParameters Preview3D()
        {
            TopoParameters p = Read();
            // The move is applied to the fresh copy only, so basis keeps the pads where they were
            // picked.
            TopoModel.ApplyMove(p);
            return p;
        }

        /// <summary>The grade the pads define, over the gridded ground the build uses (cached per setting).</summary>
        private void Graded(out TopoParameters p, out List<TopoSite> sites, out double[] grid)
        {
            // The cache key is the full serialized settings after the move. Any change to a
            // control, a pad or the terrain gives a new key and a regrade, while repeated redraws
            // with no change reuse the grid.
            TopoParameters cur = Preview3D();
            string key = SettingsStore.Serialize(cur);
            if (key != gradeKey || gradeGrid == null)
            {
                gradeSites = TopoModel.Sites(cur);
                gradeGrid = TopoModel.GradedGrid(cur, gradeSites);
                gradeP = cur; gradeKey = key;
            }
            // Callers receive the cached objects themselves, not copies, so what they get is
            // shared with later calls until the key changes.
            p = gradeP; sites = gradeSites; grid = gradeGrid;
        }

        /// <summary>
        /// Null never equals a serialized key, so the first Graded call always computes.
        /// </summary>
        private string gradeKey = null;
        private List<TopoSite> gradeSites; private double[] gradeGrid; private TopoParameters gradeP;
        /// <summary>
        /// Written by OnChanged and read by DrawVolumes, so the card shows the totals from the last
        /// OnChanged run.
        /// </summary>
        private double totCut, totFill;
        /// <summary>
        /// Empty until OnChanged fills them; FillList adds per-pad volumes only while their length
        /// equals the pad count.
        /// </summary>
        private double[] padCut = new double[0], padFill = new double[0];

        /// <summary>Set the exact point the elements move to — used by the "pick a place" click.</summary>
        public void SetTarget(double x, double y)
        {
            // The checkbox and both coordinates change under Loading, so one Changed call at the
            // end refreshes with the new target in place.
            bool prev = Loading; Loading = true;
            chkMoveTo.Checked = true;
            Set(nTX, x); Set(nTY, y);
            Loading = prev;
            Changed();
        }

        /// <summary>Setting what the terrain is — called by the entry after the pick returns.</summary>
        public void SetTerrain(TopoParameters t)
        {
            // Only the grid, its boundary, its kind and its ids are copied; the user's grading
            // settings and the existing pad list stay as they were.
            basis.X0 = t.X0; basis.Y0 = t.Y0; basis.Step = t.Step; basis.Nx = t.Nx; basis.Ny = t.Ny;
            basis.Z = t.Z; basis.Boundary = t.Boundary; basis.TopoKind = t.TopoKind;
            basis.TypeId = t.TypeId; basis.LevelId = t.LevelId; basis.Group = t.Group;
            // Pads arriving with the terrain are adopted only when the list is empty, so
            // re-picking the terrain never duplicates or replaces chosen elements.
            if (t.Pads.Count > 0 && basis.Pads.Count == 0) basis.Pads.AddRange(t.Pads);
            UpdateStatus();
            FillList(); Changed();
        }

        /// <summary>Adding picked elements — each replaces any earlier pad of the same element.</summary>
        public void AddElements(List<TopoPad> pads)
        {
            foreach (TopoPad pd in pads)
            {
                // Pads are matched by ElementId: re-adding an element drops its old pad and
                // appends the new one, so it moves to the end of the list with fresh data.
                basis.Pads.RemoveAll(x => x.ElementId == pd.ElementId);
                basis.Pads.Add(pd);
            }
            UpdateStatus();
            FillList(); Changed();
        }

        // Object delete from the viewport: remove the selected flat pads. Returns
        // true only when something was removed.
        protected override bool DeleteSelected()
        {
            int before = basis.Pads.Count;
            RemoveSelected();
            // Compares counts because RemoveSelected reports nothing itself; with no rows selected
            // the count is unchanged and false is returned.
            return basis.Pads.Count != before;
        }

        private void RemoveSelected()
        {
            List<int> sel = new List<int>();
            foreach (int i in list.SelectedIndices) sel.Add(i);
            // Removing from the highest index down keeps the lower indices valid: with rows 1 and
            // 3 selected, row 3 goes first, then row 1.
            sel.Sort(); sel.Reverse();
            // Indices past the pad count are skipped, so a list longer than the pads cannot throw.
            foreach (int i in sel) if (i < basis.Pads.Count) basis.Pads.RemoveAt(i);
            FillList();
            UpdateStatus();
            Changed();
        }

        private void FillList()
        {
            // The selected rows are remembered by index and reselected after the rebuild; rows
            // past the new count are dropped.
            List<int> sel = new List<int>();
            foreach (int i in list.SelectedIndices) sel.Add(i);
            list.BeginUpdate();
            list.Items.Clear();
            for (int i = 0; i < basis.Pads.Count; i++)
            {
                TopoPad pd = basis.Pads[i];
                // The absolute value makes the area independent of the loop's winding direction.
                double a = Math.Abs(SketchModel.SignedArea(TopoModel.Loop(pd)));
                // The cut and fill each pad needs, shown when the per-pad volumes match the list.
                string vol = (i < padCut.Length && padCut.Length == basis.Pads.Count)
                    ? "  ·  " + Loc.T("cut") + " " + padCut[i].ToString("#,0") + "  ·  " + Loc.T("fill") + " " + padFill[i].ToString("#,0") + " m³" : "";
                list.Items.Add(pd.Name + "  ·  " + a.ToString("#,0") + " m²" + vol);
            }
            foreach (int i in sel) if (i < list.Items.Count) list.SetSelected(i, true);
            list.EndUpdate();
        }

        private void UpdateStatus()
        {
            // An empty Z grid means no terrain has been picked yet; the same test guards
            // CanBuildLive, OnGo and Draw.
            if (basis.Z.Length == 0)
            {
                SelectStatus(Loc.T("Nothing selected yet: select the terrain, then add the elements"), false);
                return;
            }
            // Size spans node to node: Nx = 101 at Step = 2 gives (101 − 1) × 2 = 200 m.
            double w = (basis.Nx - 1) * basis.Step, h = (basis.Ny - 1) * basis.Step;
            string s = "✓  " + Loc.T(basis.TopoKind == "Solid" ? "Toposolid" : "Toposurface") + "  ·  " + w.ToString("0") + " × " + h.ToString("0") + " m";
            s += "  ·  " + basis.Pads.Count + " " + Loc.T("elements");
            // The second argument is true only once elements exist as well as a terrain.
            SelectStatus(s, basis.Pads.Count > 0);
        }

        // Only builds once a terrain and at least one element are picked.
        protected override bool CanBuildLive()
        {
            return basis.Z.Length != 0 && basis.Pads.Count > 0;
        }

        protected override bool OnGo()
        {
            // Nothing is shown when building can go ahead; otherwise the message asks for the
            // terrain before the elements, in the order they must be picked.
            if (CanBuildLive()) return true;
            MessageBox.Show(this, Loc.T(basis.Z.Length == 0
                ? "Select the terrain first (the dark button at the top)."
                : "Add the elements that sit on the terrain."), "Pelvatra");
            return false;
        }

        protected override void OnAccept()
        {
            Result = Read();
        }

        protected override void OnChanged()
        {
            // Offset and the move option are hidden when the places mode is Keep, since the
            // elements keep their height there.
            TopoPlace pl = (TopoPlace)Math.Max(0, cPlace.SelectedIndex);
            Vis(nOffset, pl != TopoPlace.Keep); Vis(chkMove, pl != TopoPlace.Keep);
            bool to = chkMoveTo.Checked;
            foreach (Control c in new Control[] { nTX, nTY, cAnchor, nRot })
                Vis(c, to);
            Vis(nJoin, chkOne.Checked);
            bool bs = nBase.Value > 0;
            foreach (Control c in new Control[] { nBaseH, nSlab, chkBaseBuild }) Vis(c, bs);
            Vis(nBaseWT, bs && chkBaseBuild.Checked);
            if (lblWhere != null)
            {
                Pt2 c = TopoModel.AnchorOf(basis);
                // The shown move is target minus the current anchor: a target X of 105.2 with the
                // anchor at 100 reads "+5.200"; the format always shows the sign and prints zero
                // as "0".
                lblWhere.Text = basis.Pads.Count == 0 ? Loc.T("Add the elements first.")
                    : (to ? Loc.T("They move by") + " " + ((double)nTX.Value - c.X).ToString("+0.000;-0.000;0") + " / " + ((double)nTY.Value - c.Y).ToString("+0.000;-0.000;0") + " m"
                        + (nRot.Value != 0 ? "  ·  " + Loc.T("turned") + " " + nRot.Value.ToString() + "°" : "")
                          : Loc.T("Now at") + " X " + c.X.ToString("0.000") + "  ·  Y " + c.Y.ToString("0.000") + " m");
            }
            // Batter slopes apply to slopes and terraces but not to walls; terrace height shows
            // only for terraces, and wall controls only for retaining walls.
            int ed = Math.Max(0, cEdge.SelectedIndex);
            Vis(nBatter, ed != 1);
            Vis(nBatterCut, ed != 1);
            Vis(nTerrace, ed == 2);
            Vis(chkWalls, ed == 1);
            Vis(nRetainMin, ed == 1 && chkWalls.Checked);
            Vis(nWallT, ed == 1);
            // Without both a terrain and elements nothing is graded, and the cached totals and
            // per-pad arrays are left as they were.
            if (basis.Z.Length == 0 || basis.Pads.Count == 0)
                Info.Text = Loc.T("Select the terrain and the elements");
            else
            {
                TopoParameters p; List<TopoSite> sites; double[] grid;
                Graded(out p, out sites, out grid);
                double cut, fill;
                TopoModel.Volumes(p, grid, out cut, out fill);
                totCut = cut; totFill = fill;
                // If the per-pad split throws, both arrays become empty, so the list simply shows
                // no per-pad volumes while the totals still show.
                try { TopoModel.VolumesPerPad(p, grid, out padCut, out padFill); } catch { padCut = padFill = new double[0]; }
                // Rebuilt after the per-pad arrays are set, so each row shows this run's numbers.
                FillList();   // shows each pad's own cut and fill
                double depth = TopoModel.BasementDepth(p);
                if (lblBase != null)
                {
                    // The floor level shown is that of the first site; the main info line adds
                    // "(+n)" for the other sites.
                    double ffl = sites.Count > 0 ? sites[0].Ffl : 0;
                    // Excavation is each site's plan area times its depth from pad to bottom,
                    // clamped at zero and summed: 200 m² × 3.5 m gives 700 m³.
                    double exc = 0; foreach (TopoSite s in sites) exc += Math.Abs(SketchModel.SignedArea(s.Loop)) * Math.Max(0, s.Pad - s.Bottom);
                    lblBase.Text = depth <= 0 ? Loc.T("No basement: the building stands on its pad.")
                        : Loc.T("Excavation") + " " + depth.ToString("0.00") + " m " + Loc.T("below the floor") + " (" + Loc.T("bottom at") + " " + (ffl - depth).ToString("0.00") + " m)  ·  ≈ " + exc.ToString("#,0") + " m³";
                }
                // The whole point of the package: soil moved out, soil that has to come in.
                Info.Text = Loc.T("Cut") + " " + cut.ToString("#,0") + " m³  ·  " + Loc.T("Fill") + " " + fill.ToString("#,0") + " m³  ·  " + Loc.T("Balance") + " "
                    + (fill - cut).ToString("+#,0;-#,0;0") + " m³" + (sites.Count > 0 ? "  ·  " + Loc.T("Floor at") + " " + sites[0].Ffl.ToString("0.000") + " m" + (sites.Count > 1 ? " (+" + (sites.Count - 1) + ")" : "") : "");
            }
        }

        protected override string ExtraState()
        {
            // The pad list is returned as its serialized text, giving the base dialog state that
            // the controls do not hold.
            return SettingsStore.Serialize(basis.Pads);
        }

        /// <summary>The terrain under the package, draped and coloured cut / fill — the thing this exists for.</summary>
        protected override void Draw(Graphics g, int w, int h)
        {
            // With no terrain, nothing is drawn, not even the volume card.
            if (basis.Z.Length == 0) return;
            TopoParameters p; List<TopoSite> sites;
            double[] grid;
            Graded(out p, out sites, out grid);
            // Every skip-th node is drawn, to bound the face count: a 300-node side gives 300 / 70
            // = 4, and any grid up to 139 nodes draws every node.
            int skip = Math.Max(1, Math.Max(p.Nx, p.Ny) / 70);
            double minZ = double.MaxValue;
            // The lowest original height, ignoring holes; every height in the scene is shifted
            // down by it, so the drawing starts near zero.
            foreach (double z in p.Z) if (!double.IsNaN(z)) minZ = Math.Min(minZ, z);
            Scene3D sc = new Scene3D();
            // A grid node of the graded ground (falling back to the original ground),
            // raised to the pad inside any site.
            Func<int, int, P3> gridNode = delegate(int i, int j)
            {
                double x = p.X0 + i * p.Step, y = p.Y0 + j * p.Step;
                // Grids are row-major, node (i, j) at j × Nx + i; a node with no graded value
                // falls back to the original ground.
                double z = grid[j * p.Nx + i];
                if (double.IsNaN(z)) z = p.Z[j * p.Nx + i];
                // A cheap bounding-box test runs before the polygon test; inside a site the height
                // is raised to the pad, never lowered, and the first matching site wins.
                foreach (TopoSite s in sites)
                    if (x >= s.X0 - 1e-6 && x <= s.X1 + 1e-6 && y >= s.Y0 - 1e-6 && y <= s.Y1 + 1e-6
                        && SketchModel.Inside(s.Loop, new Pt2(x, y))) { z = Math.Max(z, s.Pad); break; }
                return new P3(x, y, z - minZ);
            };
            // Any point of the graded ground, for subdividing steep cells; the budget
            // limits how many sub-faces are drawn.
            int drawn = 30000;
            Func<double, double, P3> gnode = delegate(double x, double y)
            {
                // Samples the grade between grid nodes; where it has no value the point sits at
                // minZ, which is height zero after the shift.
                double z = TopoModel.Graded(p, x, y, sites);
                if (double.IsNaN(z)) z = minZ;
                foreach (TopoSite s in sites)
                    if (x >= s.X0 - 1e-6 && x <= s.X1 + 1e-6 && y >= s.Y0 - 1e-6 && y <= s.Y1 + 1e-6
                        && SketchModel.Inside(s.Loop, new Pt2(x, y))) { z = Math.Max(z, s.Pad); break; }
                return new P3(x, y, z - minZ);
            };
            // The ground under everything, tinted by how far the grade is from the original.
            for (int j = 0; j + skip < p.Ny; j += skip)
                for (int i = 0; i + skip < p.Nx; i += skip)
                {
                    double z00 = p.Z[j * p.Nx + i], z10 = p.Z[j * p.Nx + i + skip], z01 = p.Z[(j + skip) * p.Nx + i], z11 = p.Z[(j + skip) * p.Nx + i + skip];
                    // The hole test uses the original ground, so any cell with a missing corner is
                    // left out, whatever the grade is there.
                    if (double.IsNaN(z00) || double.IsNaN(z10) || double.IsNaN(z01) || double.IsNaN(z11)) continue;
                    P3 a = gridNode(i, j), b = gridNode(i + skip, j), c = gridNode(i + skip, j + skip), d = gridNode(i, j + skip);
                    double hi = Math.Max(Math.Max(a.Z, b.Z), Math.Max(c.Z, d.Z)), lo = Math.Min(Math.Min(a.Z, b.Z), Math.Min(c.Z, d.Z));
                    // A cell counts as steep when its graded corners differ by more than 0.35 m.
                    if (hi - lo > 0.35 && drawn > 0)
                    {
                        // A steep cell (usually one a pad edge crosses) is drawn as a 6 × 6
                        // grid of sub-faces, each tinted on its own, while the budget lasts.
                        int cells = 6;
                        drawn -= cells * cells;
                        // Sub-cell size: Step 2 with skip 1 and 6 cells gives 2 × 1 / 6 ≈ 0.333 m.
                        double cx = p.X0 + i * p.Step, cy = p.Y0 + j * p.Step, cw = p.Step * skip / cells;
                        for (int a0 = 0; a0 < cells; a0++)
                            for (int b0 = 0; b0 < cells; b0++)
                            {
                                P3 q00 = gnode(cx + a0 * cw, cy + b0 * cw), q10 = gnode(cx + (a0 + 1) * cw, cy + b0 * cw);
                                P3 q11 = gnode(cx + (a0 + 1) * cw, cy + (b0 + 1) * cw), q01 = gnode(cx + a0 * cw, cy + (b0 + 1) * cw);
                                // The sub-face's height against the original ground at its corners.
                                double zn = 0; int zi = 0;
                                foreach (P3 s in new[] { q00, q10, q11, q01 }) { double gz = TopoModel.At(p, s.X, s.Y); if (!double.IsNaN(gz)) { zn += gz; zi++; } }
                                // The graded mean goes back to absolute height (+minZ) before the
                                // mean original height of the corners is subtracted; if no
                                // original corner has a value, 0 is subtracted.
                                double dz = (q00.Z + q10.Z + q11.Z + q01.Z) / 4 + minZ - (zi > 0 ? zn / zi : 0);
                                sc.Face(new[] { q00, q10, q11, q01 }, Tint(dz), true);
                            }
                    }
                    else
                        sc.Face(new[] { a, b, c, d }, Tint((a.Z + b.Z + c.Z + d.Z) / 4 + minZ - (z00 + z10 + z01 + z11) / 4), true);
                }
            // The terrain's edges are drawn down to a shallow base: a topsoil band
            // above the earth colour.
            Color earth = Studio.Earth, topsoil = Studio.Topsoil;
            // The base sits 2 % of (Nx + Ny) × Step below the lowest point, but at least 2 m: 101
            // + 101 nodes at 2 m gives 8.08 m.
            double bot = -Math.Max(2, (p.Nx + p.Ny) * p.Step * 0.02);
            // The last node reachable in skip steps, so the edge bands meet the drawn cells: Nx =
            // 101 with skip 4 gives 100.
            int e = ((p.Nx - 1) / skip) * skip, f = ((p.Ny - 1) / skip) * skip;
            Action<int, int, int, int> trim = delegate(int ia, int ja, int ib, int jb)
            {
                double za = p.Z[ja * p.Nx + ia], zb = p.Z[jb * p.Nx + ib];
                if (double.IsNaN(za) || double.IsNaN(zb)) return;
                P3 pa = gridNode(ia, ja), pb = gridNode(ib, jb);
                // The topsoil band is 12 % of the height above the base but at least 0.4 m, and it
                // never goes below the base.
                double d = Math.Max(0.4, (pa.Z - bot) * 0.12);
                P3 pa2 = new P3(pa.X, pa.Y, Math.Max(bot, pa.Z - d)), pb2 = new P3(pb.X, pb.Y, Math.Max(bot, pb.Z - d));
                sc.Face(new[] { pa, pb, pb2, pa2 }, topsoil, true);
                sc.Face(new[] { pa2, pb2, new P3(pb.X, pb.Y, bot), new P3(pa.X, pa.Y, bot) }, earth, true);
            };
            for (int i = 0; i + skip <= e; i += skip) { trim(i, 0, i + skip, 0); trim(i, f, i + skip, f); }
            for (int j = 0; j + skip <= f; j += skip) { trim(0, j, 0, j + skip); trim(e, j, e, j + skip); }
            // The walls that hold the cut and fill up, drawn as the concrete slab they are.
            List<double[]> walls = TopoModel.RetainingWalls(p, sites);
            if (chkBaseBuild.Checked) walls.AddRange(TopoModel.BasementWalls(p, sites));
            foreach (double[] wl in walls)
            {
                double dx = wl[2] - wl[0], dy = wl[3] - wl[1], ln = Math.Sqrt(dx * dx + dy * dy);
                if (ln < 1e-6) continue;
                // The wall's footprint is offset half a thickness each side of its centre line,
                // using WallT with a 0.05 m minimum. Each wall entry holds the plan ends in 0–3
                // and the two extrusion heights in 4 and 5.
                double t = Math.Max(0.05, p.WallT) / 2, nx = -dy / ln * t, ny = dx / ln * t;
                List<Pt2> lp = new List<Pt2> { new Pt2(wl[0] - nx, wl[1] - ny), new Pt2(wl[2] - nx, wl[3] - ny), new Pt2(wl[2] + nx, wl[3] + ny), new Pt2(wl[0] + nx, wl[1] + ny) };
                // Reversed when the signed area is negative, so every footprint reaches Extrude
                // with positive signed area; the slab, plinth and block loops below do the same.
                if (SketchModel.SignedArea(lp) < 0) lp.Reverse();
                sc.Extrude(lp, wl[4] - minZ, wl[5] - minZ, Studio.Concrete);
            }
            // The basement slab at the bottom of the excavation.
            if (p.Basements > 0)
                foreach (TopoSite s in sites)
                {
                    List<Pt2> bp = new List<Pt2>(s.Loop);
                    if (SketchModel.SignedArea(bp) < 0) bp.Reverse();
                    // The slab runs from the site's bottom up by the slab thickness, at least 0.1
                    // m.
                    sc.Extrude(bp, s.Bottom - minZ, s.Bottom + Math.Max(0.1, p.SlabT) - minZ, Studio.Concrete);
                }
            sc.MarkUnderlay();
            foreach (TopoSite s in sites)
            {
                // A plinth fills the gap between pad and floor level; differences under 0.05 m are
                // not drawn.
                double lo = Math.Min(s.Pad, s.Ffl), hi = s.Ffl;
                if (hi - lo < 0.05) continue;
                List<Pt2> lp = new List<Pt2>(s.Loop);
                if (SketchModel.SignedArea(lp) < 0) lp.Reverse();
                sc.Extrude(lp, lo - minZ, hi - minZ, Studio.ModelShade);
            }
            // Each element at its level, as a 3 m block.
            foreach (TopoPad pd in p.Pads)
            {
                List<Pt2> lp = TopoModel.Loop(pd);
                if (SketchModel.SignedArea(lp) < 0) lp.Reverse();
                // Each element is drawn from its own Z as a 3 m block, so its level can be read
                // against the pads.
                sc.Extrude(lp, pd.Z - minZ, pd.Z - minZ + 3, Studio.Model);
            }
            // Contours on the draped ground, minor every 0.25 / 0.5 / 1 m so slopes read.
            try
            {
                // The contour range comes from the graded grid at drawn nodes, falling back to the
                // original ground where the grade has no value.
                double lo = double.MaxValue, hi = double.MinValue;
                // Contours come off the grade the build uses, not the ground it is built on, so
                // the lines on screen follow the surface that is actually made.
                for (int j = 0; j < p.Ny; j += skip) for (int i = 0; i < p.Nx; i += skip)
                {
                    double z = grid[j * p.Nx + i];
                    if (double.IsNaN(z)) z = p.Z[j * p.Nx + i];
                    if (!double.IsNaN(z)) { lo = Math.Min(lo, z); hi = Math.Max(hi, z); }
                }
                double span = hi - lo;
                // Ground with 0.3 m of relief or less gets no contours.
                if (span > 0.3)
                {
                    double step = 0.25;
                    // Picks the first interval in the list that gives at most 28 lines: a 12 m
                    // span gives 48 at 0.25 and 24 at 0.5, so 0.5; anything over 1400 m stays at
                    // 50.
                    foreach (double s in new[] { 0.25, 0.5, 1, 2, 5, 10, 20, 50 })
                    { step = s; if (span / s <= 28) break; }
                    Color minor = Color.FromArgb(120, 116, 98, 72), major = Color.FromArgb(200, 104, 86, 62);
                    for (int j = 0; j + skip < p.Ny; j += skip)
                        for (int i = 0; i + skip < p.Nx; i += skip)
                        {
                            P3[] quad = { gridNode(i, j), gridNode(i + skip, j), gridNode(i + skip, j + skip), gridNode(i, j + skip) };
                            bool skipQuad = false; foreach (P3 q in quad) if (double.IsNaN(q.Z)) skipQuad = true;
                            if (skipQuad) continue;
                            double qMin = Math.Min(Math.Min(quad[0].Z, quad[1].Z), Math.Min(quad[2].Z, quad[3].Z)) + minZ;
                            double qMax = Math.Max(Math.Max(quad[0].Z, quad[1].Z), Math.Max(quad[2].Z, quad[3].Z)) + minZ;
                            // Levels are multiples of step in absolute height, taken across each
                            // quad's height range and shifted by minZ only for the crossing test.
                            for (double h0 = Math.Ceiling(qMin / step) * step; h0 < qMax; h0 += step)
                            {
                                double hz = h0 - minZ;
                                List<P3> seg = new List<P3>(4);
                                for (int k = 0; k < 4; k++)
                                {
                                    P3 a = quad[k], b = quad[(k + 1) % 4];
                                    // Only strict sign changes count, so a level passing exactly
                                    // through a corner adds no crossing on that edge.
                                    if ((a.Z - hz) * (b.Z - hz) < 0)
                                    {
                                        double t = (hz - a.Z) / (b.Z - a.Z);
                                        // The crossing is found by linear interpolation along the
                                        // edge and lifted 0.02 m above it so the line is not
                                        // buried in the face.
                                        seg.Add(new P3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, hz + 0.02));
                                    }
                                }
                                // Every fifth level is major: with a 0.5 m step, the lines at 2.5,
                                // 5.0 and so on are drawn heavier.
                                bool fine = Math.Abs(Math.Round(h0 / (step * 5)) * step * 5 - h0) < step * 0.01;
                                if (seg.Count >= 2) sc.Line(seg[0], seg[1], fine ? major : minor, fine ? 1.6f : 0.9f, false);
                                // Four crossings mean a saddle cell; the first and second
                                // crossings pair up, as do the third and fourth.
                                if (seg.Count == 4) sc.Line(seg[2], seg[3], fine ? major : minor, fine ? 1.6f : 0.9f, false);
                            }
                        }
                }
            }
            catch { }
            // The target gets an 8 m gold post standing on the original ground, or at height zero
            // where the ground has no value.
            if (p.MoveTo)
            {
                double gz = TopoModel.At(p, p.TargetX, p.TargetY);
                if (double.IsNaN(gz)) gz = minZ;
                sc.Line(new P3(p.TargetX, p.TargetY, gz - minZ), new P3(p.TargetX, p.TargetY, gz - minZ + 8), DialogBase.Gold, 2f, false);
            }
            sc.Render(g, w, h, orbit.Az, orbit.El, false, 36f);
            // Drawn after the render so the card sits on top of the scene.
            DrawVolumes(g, w, h);
        }

        /// <summary>The package's numbers, as a card: cut red, fill blue, in the same red and
        /// blue the ground is coloured with, a balance bar, the import / export verdict and
        /// the truckloads it takes.</summary>
        private void DrawVolumes(Graphics g, int w, int h)
        {
            // No card without elements; its totals are the ones the last OnChanged computed.
            if (basis.Pads.Count == 0) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float x = 16, y = 16, cw = 310, ch = 128;
            Color cut = Studio.Cut, fill = Studio.Fill;
            Studio.Hud(g, new RectangleF(x, y, cw, ch));
            using (Font small = new Font("Segoe UI", 8f))
            using (Font big = new Font("Segoe UI", 13f, FontStyle.Bold))
            using (SolidBrush d = new SolidBrush(Color.FromArgb(190, 230, 226, 216)))
            using (SolidBrush c = new SolidBrush(cut))
            using (SolidBrush f = new SolidBrush(fill))
            {
                g.DrawString(Loc.T("CUT") + "  m³", small, d, x + 12, y + 8);
                g.DrawString(totCut.ToString("#,0"), big, c, x + 12, y + 22);
                g.DrawString(Loc.T("FILL") + "  m³", small, d, x + cw / 2 + 4, y + 8);
                g.DrawString(totFill.ToString("#,0"), big, f, x + cw / 2 + 4, y + 22);
                // A two-colour bar, so the balance is legible without reading the numbers.
                double tot = Math.Max(1e-6, totCut + totFill);
                float barW = cw - 24, part = (float)(barW * totCut / tot);
                using (System.Drawing.Drawing2D.GraphicsPath pp = Studio.Round(new RectangleF(x + 12, y + 56, barW, 8), 4))
                {
                    // The clip is saved and restored, so the rounded bar's clip does not affect
                    // later drawing.
                    Region clip = g.Clip;
                    g.SetClip(pp, System.Drawing.Drawing2D.CombineMode.Intersect);
                    g.FillRectangle(c, x + 12, y + 56, part, 8);
                    g.FillRectangle(f, x + 12 + part, y + 56, barW - part, 8);
                    g.Clip = clip;
                }
                double bal = totFill - totCut;
                // Balanced when the difference is under 3 % of all moved soil, or 1 m³: cut 1000
                // and fill 1020 give a threshold of 60.6, so the card reads balanced.
                string verdict = Math.Abs(bal) < Math.Max(1, tot * 0.03) ? Loc.T("Balanced (cut ≈ fill)")
                    : (bal > 0 ? Loc.T("Import") + " " + bal.ToString("#,0") + " m³" : Loc.T("Export") + " " + (-bal).ToString("#,0") + " m³");
                using (SolidBrush gd = new SolidBrush(Studio.Gold))
                using (Font strong = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                    g.DrawString(verdict, strong, gd, x + 12, y + 74);
                // Truckloads is the number somebody can act on; the m³ alone is not.
                double trucks = Math.Ceiling(Math.Abs(bal) / 10);   // ~10 m³ per truckload
                g.DrawString("≈ " + trucks.ToString("#,0") + " " + Loc.T("truckloads (10 m³)") + "  ·  " + Loc.T("moved") + " " + tot.ToString("#,0") + " m³", small, d, x + 12, y + 96);
            }
        }

        /// <summary>Cut red, fill blue, the plain ground colour where the grade barely changes.</summary>
        private static Color Tint(double dz)
        {
            // Cut strength starts at 0.25 and grows by 1 for every 2.5 m, reaching full colour at
            // 1.875 m: dz = −1 gives 0.65. Changes within ±0.05 m keep the plain ground colour.
            if (dz < -0.05) return Blend(Studio.Ground, Studio.Cut, Math.Min(1, 0.25 - dz / 2.5));
            if (dz > 0.05) return Blend(Studio.Ground, Studio.Fill, Math.Min(1, 0.25 + dz / 2.5));
            return Studio.Ground;
        }

        /// <summary>Colour blend by straight interpolation; t outside 0..1 clamps, so the
        /// tint above saturates rather than running past the palette into wild colours.</summary>
        private static Color Blend(Color a, Color b, double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            // Each channel is truncated to an integer, and this overload gives an opaque colour,
            // so any alpha in the inputs is dropped.
            return System.Drawing.Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// The index of each entry is cast to TopoPlace in Read and OnChanged, and LoadP selects by
        /// the enum value, so the entries must stay in enum order.
        /// </summary>
        private static readonly string[] PlaceNames = {
            "On the lowest ground point (more cut)",
            "On the average ground (cut ≈ fill)",
            "On the highest ground point (more fill)",
            "On the ground at the centre",
            "Keep the elements where they are (grade to them)"
        };
    }
}
