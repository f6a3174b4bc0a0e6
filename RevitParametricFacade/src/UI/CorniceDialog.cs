/*
 * A cornice and moulding dialog: it turns a set of cornice parameters into form controls, shows a
 * live section and elevation preview, and hands the edited values back in Result. LoadP pushes a
 * parameter set into the controls under the Loading flag, and Read builds a fresh parameter set
 * from them; the preview, the accept step and the wall-pick step all go through Read. Draw stores
 * its scale and ground line in eBaseY and eScale, so clicks and drags in the preview can be turned
 * back into heights by PlaceAt. When creating rather than editing, Pick closes the dialog with
 * DialogResult.Yes and PickKind set, and SetWalls feeds the selected wall count and height back
 * in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public class CorniceDialog : DialogBase
    {
        /// <summary>
        /// Filled only by OnAccept, which Pick also calls, so it holds the values as they stood
        /// when the dialog closed.
        /// </summary>
        public CorniceParameters Result;
        ComboBox cPreset, cProfile, cPlace, cSide, cMat, cCorbel, cDetail;
        /// <summary>
        /// Icon cache for the corbel drop-down. Carved corbels use their catalog index (0 and up)
        /// as the key. Simple profiles use the negated combo index (-1 to -6), so the two kinds
        /// never collide.
        /// </summary>
        Dictionary<int, Bitmap> corbelIcons = new Dictionary<int, Bitmap>();
        /// <summary>
        /// corbelView is the large corbel preview, and corbelKey is the string of inputs it was
        /// rendered from. Draw renders it again only when that string changes.
        /// </summary>
        Bitmap corbelView; string corbelKey;
        string hostLabel = "";
        NumericUpDown nCSp, nCW, nCDrop, nCReach;
        NumericUpDown nH, nP, nElev, nOff, nDrop, nBlock, nSpacing, nWaves, nAmp;
        CheckBox chkCut, chkExt;
        double wallH;
        int hosts;
        readonly bool editing;
        bool dragging;

        public CorniceDialog(CorniceParameters init, double wallHeightM, List<MaterialInfo> mats, string title)
            : base(title ?? "Cornices", "Classical, Islamic, Art Deco and modern mouldings · top, any height or base · one or both sides · follows the wall", title == "Edit cornice" ? "Update cornice" : "Add cornice", mats)
        {
            // A non-positive height falls back to 6 m, so the preview always has a real wall to
            // draw.
            wallH = wallHeightM > 0 ? wallHeightM : 6;
            // Edit mode is chosen only by the exact title "Edit cornice". It allows building
            // without selected walls and hides the wall-selection bar.
            editing = title == "Edit cornice";
            var p0 = init ?? new CorniceParameters();

            // "Custom" is index 0, so real presets start at index 1 and the handler further down
            // skips index 0.
            List<string> presets = new List<string> { "Custom" }; presets.AddRange(CorniceModel.Presets.Keys);

            Panel start = Section("1 · Start");
            cPreset = Combo(start, "Preset", presets.ToArray(), true);
            cProfile = Combo(start, "Profile", CorniceModel.Names, true);

            Panel where = Section("2 · Where on the wall");
            cPlace = Combo(where, "Placement", new string[] { "Top of wall (cornice)", "Middle / at a height (string course)", "Bottom / base (plinth)" }, true);
            var presetRow = new FlowLayoutPanel { Width = 300, WrapContents = false, Height = 36, Margin = new Padding(0, 2, 0, 4), BackColor = Side };
            // Each button's Tag holds the placement index as text ("0" top, "1" middle, "2"
            // bottom), which the click handler parses and passes to MoveTo.
            foreach (string[] pr in new[] { new[] { "Top", "0" }, new[] { "Middle", "1" }, new[] { "Bottom", "2" } })
            {
                var b = new Button { Text = pr[0], Width = 88, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 0, 6, 0), Tag = pr[1] };
                b.FlatAppearance.BorderColor = LineC;
                b.Click += (o, e) => MoveTo(int.Parse((string)((Button)o).Tag));
                presetRow.Controls.Add(b);
            }
            T(where).Controls.Add(presetRow); T(where).SetColumnSpan(presetRow, 2);
            cSide = Combo(where, "Wall side", new string[] { "Exterior", "Interior", "Both sides" }, true);
            nElev = Num(where, "Height above wall base (m)", -10, 500, 2, 0.1m);
            nDrop = Num(where, "Below the wall top (m)", 0, 50, 2, 0.05m);
            nOff = Num(where, "Gap from wall (m)", 0, 2, 3, 0.005m);

            Panel size = Section("3 · Size");
            nH = Num(size, "Moulding height (m)", 0.02m, 5, 2, 0.05m);
            nP = Num(size, "Projection (m)", 0.01m, 5, 2, 0.05m);

            Panel orn = Section("4 · Ornament");
            nBlock = Num(orn, "Block size (m)", 0.01m, 2, 2, 0.01m);
            nSpacing = Num(orn, "Block spacing (m)", 0.02m, 5, 2, 0.01m);
            nWaves = Num(orn, "Waves along the wall", 0, 50, 1, 0.5m);
            nAmp = Num(orn, "Wave depth (m)", 0, 5, 2, 0.05m);

            Panel corb = Section("5 · Corbels / brackets");
            cCorbel = Combo(corb, "Corbels under the moulding", CorniceModel.CorbelNames, true);
            // Owner-drawn rows 46 px high leave room for the 42 px icons drawn in DrawItem.
            cCorbel.DrawMode = DrawMode.OwnerDrawFixed;
            cCorbel.ItemHeight = 46;
            cCorbel.MaxDropDownItems = 10;
            cCorbel.DropDownWidth = 340;
            cCorbel.DrawItem += (o, e) =>
            {
                e.DrawBackground();
                if (e.Index >= 0)
                {
                    int s = e.Bounds.Height - 4;
                    int x0 = e.Bounds.X + 4;
                    // Combo index mapping: 0 is no corbel, drawn as a crossed box; 1 to 6 are
                    // simple extruded profiles; 7 and up are carved catalog entries offset by 7,
                    // so index 9 shows Catalog[2].
                    Bitmap ic = e.Index >= 7 ? CorbelIcon(e.Index - 7, 84)
                              : e.Index > 0  ? SimpleIcon(e.Index, 84) : null;
                    if (ic != null) e.Graphics.DrawImage(ic, new Rectangle(x0, e.Bounds.Y + 2, s, s));
                    else using (var pl = new Pen(RowInk(e), 1.6f))
                        {
                            e.Graphics.DrawRectangle(pl, x0 + 3, e.Bounds.Y + 5, s - 6, s - 6);
                            e.Graphics.DrawLine(pl, x0 + 3, e.Bounds.Y + s - 1, x0 + s - 3, e.Bounds.Y + 5);
                        }
                    ItemText(e, Loc.T(CorniceModel.CorbelNames[e.Index]), x0 + s + 8, RowInk(e));
                }
            };
            // Picking a carved corbel resizes it from its recipe ratios. Loading suppresses this
            // so that values loaded by LoadP are kept as they are.
            cCorbel.SelectedIndexChanged += (a, b) =>
            {
                if (!Loading && cCorbel.SelectedIndex >= 7)
                {
                    CorbelRecipe rr = CorbelModel.Catalog[cCorbel.SelectedIndex - 7];
                    // Example: reach 0.6 × projection 0.5 gives 0.3 m. A recipe with Hr 1.5 and Wr
                    // 0.8 then gives a drop of 0.45 and a width of 0.24. If spacing is below 0.384
                    // (1.6 × width), it is raised to 0.62 (2.6 × width).
                    double reach = (double)nCReach.Value * (double)nP.Value;
                    Set(nCDrop, Math.Max(0.1, Math.Round(rr.Hr * reach, 2)));
                    Set(nCW, Math.Max(0.05, Math.Round(rr.Wr * reach, 2)));
                    if ((double)nCSp.Value < rr.Wr * reach * 1.6) Set(nCSp, Math.Round(rr.Wr * reach * 2.6, 2));
                }
            };
            nCSp = Num(corb, "Corbel spacing (m)", 0.1m, 20, 2, 0.05m);
            nCW = Num(corb, "Corbel width (m)", 0.02m, 3, 2, 0.01m);
            nCDrop = Num(corb, "Hangs below (m)", 0.05m, 5, 2, 0.05m);
            nCReach = Num(corb, "Reach (× projection)", 0.1m, 1.5m, 2, 0.05m);
            cDetail = Combo(corb, "Carving detail", new string[] { "Low (many corbels, fast)", "Medium", "High (close-up views)" }, true);

            Panel ends = Section("6 · Doors, windows and corners");
            chkCut = Check(ends, "Stop at doors and windows");
            chkExt = Check(ends, "Extend the ends (clean corners)");

            Panel mat = Section("7 · Material");
            cMat = MaterialCombo(mat, "Material (type parameter)");

            cPreset.SelectedIndexChanged += (a, b) =>
            {
                if (!Loading && cPreset.SelectedIndex > 0) LoadP(CorniceModel.Presets[(string)cPreset.SelectedItem]);
            };

            // Runs after every control exists and the preset handler is wired, so each field gets
            // its starting value and Changed fires once.
            LoadP(p0);

            Preview.Cursor = Cursors.Hand;
            // A left press starts a drag; MouseMove keeps placing the moulding until MouseUp
            // clears the flag. Only the Y position is used.
            Preview.MouseDown += (o, e) => { if (e.Button == MouseButtons.Left) { dragging = true; PlaceAt(e.Y); } };
            Preview.MouseMove += (o, e) => { if (dragging) PlaceAt(e.Y); };
            Preview.MouseUp += (a, b) => dragging = false;
            // The wall-selection bar and its status exist only when a new cornice is being
            // created.
            if (title != "Edit cornice")
            {
                SelectBar("Select walls", "", () => Pick(0));
                UpdateSelectStatus();
            }
        }

        public int PickKind = -1;

        /// <summary>
        /// OnAccept runs first so Result carries the current settings. DialogResult.Yes, together
        /// with PickKind, marks this close as a wall-pick request.
        /// </summary>
        void Pick(int kind) { OnAccept(); PickKind = kind; DialogResult = DialogResult.Yes; Close(); }

        /// <summary>
        /// The wall height is replaced only when both the count and the height are positive;
        /// otherwise the previous height, or the 6 m default, stays.
        /// </summary>
        public void SetWalls(int count, double heightM, string label)
        {
            hosts = count;
            hostLabel = label ?? "";
            if (count > 0 && heightM > 0) wallH = heightM;
            UpdateSelectStatus(); Changed();
        }
        void UpdateSelectStatus()
        {
            if (hosts <= 0) { SelectMissing(Loc.T("No walls selected yet: select the walls for the cornice")); return; }
            // Example: 3 walls, no label, height 3.2 gives "✓  3 walls  ·  height 3.20 m". A
            // non-empty label replaces the count text.
            SelectStatus("✓  " + (hostLabel.Length > 0 ? hostLabel : hosts + " " + Loc.T("walls"))
                + "  ·  " + Loc.T("height") + " " + wallH.ToString("0.00") + " m", true);
        }
        /// <summary>
        /// Edit mode already has a host, so a live build is allowed even with no walls selected.
        /// </summary>
        protected override bool CanBuildLive() { return hosts > 0 || editing; }
        protected override bool OnGo()
        {
            // Returning false stops the dialog from finishing and shows a message until walls are
            // selected.
            if (CanBuildLive()) return true;
            MessageBox.Show(this, Loc.T("Select the walls first (the dark button at the top)."), "Pelvatra");
            return false;
        }

        /// <summary>
        /// Top clears the drop below the top. Bottom only sets the placement. Middle centres the
        /// moulding on the wall: a 6 m wall with a 0.4 m moulding gives an elevation of 2.8, never
        /// below 0.
        /// </summary>
        void MoveTo(int where)
        {
            double mh = (double)nH.Value;
            if (where == 0) { cPlace.SelectedIndex = 0; Set(nDrop, 0); }
            else if (where == 2) cPlace.SelectedIndex = 2;
            else { cPlace.SelectedIndex = 1; Set(nElev, Math.Max(0, wallH / 2 - mh / 2)); }
            Changed();
        }

        /// <summary>
        /// An eBaseY of -1 means Draw has not run yet. PlaceAt ignores clicks until Draw has set a
        /// ground line and a scale.
        /// </summary>
        float eBaseY = -1, eScale = 1;
        void PlaceAt(int y)
        {
            if (eBaseY < 0 || eScale <= 0) return;
            // Converts the pixel row into metres above the wall base, using the ground line and
            // scale from the last Draw.
            double z = (eBaseY - y) / eScale;
            double mh = (double)nH.Value;
            // Snap bands are 0.6 of the moulding height. With a 6 m wall and a 0.5 m moulding, z ≥
            // 5.7 snaps to the top and z ≤ 0.3 to the base. Otherwise the elevation becomes z −
            // 0.25, rounded to centimetres.
            if (z >= wallH - mh * 0.6) { cPlace.SelectedIndex = 0; Set(nDrop, 0); }
            else if (z <= mh * 0.6) cPlace.SelectedIndex = 2;
            else { cPlace.SelectedIndex = 1; Set(nElev, Math.Round(Math.Max(0, z - mh / 2), 2)); }
            Changed();
        }

        void LoadP(CorniceParameters p)
        {
            // The previous Loading value is saved and restored rather than cleared. A preset load
            // started while Loading is already true then leaves it true, and the suppressed
            // handlers stay quiet.
            bool o = Loading; Loading = true;
            cProfile.SelectedIndex = (int)p.Profile;
            cPlace.SelectedIndex = (int)p.Placement;
            cSide.SelectedIndex = (int)p.Side;
            Set(nH, p.Height); Set(nP, p.Projection); Set(nElev, p.Elevation); Set(nOff, p.Offset); Set(nDrop, p.DropBelowTop);
            Set(nBlock, p.BlockSize); Set(nSpacing, p.BlockSpacing); Set(nWaves, p.Waves); Set(nAmp, p.Amplitude);
            // Clamps a stored corbel index into the combo's range so an out-of-range value cannot
            // throw.
            cCorbel.SelectedIndex = Math.Max(0, Math.Min(CorniceModel.CorbelNames.Length - 1, p.Corbel));
            Set(nCSp, p.CorbelSpacing); Set(nCW, p.CorbelWidth); Set(nCDrop, p.CorbelDrop); Set(nCReach, p.CorbelReach);
            cDetail.SelectedIndex = Math.Max(0, Math.Min(2, p.CorbelDetail));
            chkCut.Checked = p.CutAtOpenings; chkExt.Checked = p.ExtendEnds;
            SelectMaterial(cMat, p.Material);
            Loading = o;
            Changed();
        }

        CorniceParameters Read()
        {
            var q = new CorniceParameters();
            // Math.Max turns an unselected combo (-1) into index 0, so the casts never produce -1.
            q.Profile = (CorniceProfile)Math.Max(0, cProfile.SelectedIndex);
            q.Placement = (CornicePlacement)Math.Max(0, cPlace.SelectedIndex);
            q.Side = (CorniceSide)Math.Max(0, cSide.SelectedIndex);
            q.Height = (double)nH.Value; q.Projection = (double)nP.Value; q.Elevation = (double)nElev.Value; q.Offset = (double)nOff.Value; q.DropBelowTop = (double)nDrop.Value;
            q.BlockSize = (double)nBlock.Value; q.BlockSpacing = (double)nSpacing.Value; q.Waves = (double)nWaves.Value; q.Amplitude = (double)nAmp.Value;
            q.CutAtOpenings = chkCut.Checked; q.ExtendEnds = chkExt.Checked;
            q.Material = MatName(cMat);
            q.Corbel = Math.Max(0, cCorbel.SelectedIndex);
            q.CorbelSpacing = (double)nCSp.Value; q.CorbelWidth = (double)nCW.Value;
            q.CorbelDrop = (double)nCDrop.Value; q.CorbelReach = (double)nCReach.Value; q.CorbelDetail = Math.Max(0, cDetail.SelectedIndex);
            return q;
        }

        /// <summary>
        /// Shows only the fields the current choices use. Elevation appears only for AtHeight and
        /// drop only for TopOfWall. Block fields appear for the dentil, modillion and muqarnas
        /// profiles, and corbel size fields only when a corbel is chosen. Wave fields appear only
        /// for ParametricWave, and the detail combo is always hidden.
        /// </summary>
        protected override void OnChanged()
        {
            CorniceProfile pr = (CorniceProfile)Math.Max(0, cProfile.SelectedIndex);
            CornicePlacement placeIdx = (CornicePlacement)Math.Max(0, cPlace.SelectedIndex);
            Vis(nElev, placeIdx == CornicePlacement.AtHeight);
            Vis(nDrop, placeIdx == CornicePlacement.TopOfWall);
            bool usesBlocks = pr == CorniceProfile.DentilCornice || pr == CorniceProfile.ModillionCornice || pr == CorniceProfile.MuqarnasTiers;
            Vis(nBlock, usesBlocks); Vis(nSpacing, usesBlocks);
            foreach (Control q in new Control[] { nCSp, nCW, nCDrop, nCReach }) Vis(q, cCorbel.SelectedIndex > 0);
            Vis(cDetail, false);
            Vis(nWaves, pr == CorniceProfile.ParametricWave); Vis(nAmp, pr == CorniceProfile.ParametricWave);
        }

        protected override void OnAccept() { Result = Read(); }

        /// <summary>
        /// Renders a carved-corbel icon once at 0.3 of its recipe width and height ratios, with 0.3
        /// depth and detail -1, and reuses it on every later repaint of the drop-down.
        /// </summary>
        Bitmap CorbelIcon(int i, int size)
        {
            if (corbelIcons.TryGetValue(i, out Bitmap b)) return b;
            b = RenderCorbel(i, size, size, 0.3 * CorbelModel.Catalog[i].Wr, 0.3 * CorbelModel.Catalog[i].Hr, 0.3, -1, Color.FromArgb(40, 44, 52));
            corbelIcons[i] = b;
            return b;
        }

        Bitmap SimpleIcon(int k, int size)
        {
            // Stored under the negated index so simple icons share the cache with carved ones
            // without clashing.
            if (corbelIcons.TryGetValue(-k, out Bitmap b)) return b;
            b = SimpleRender(k, size, size, 0.22, 0.42, 0.3, Color.FromArgb(40, 44, 52));
            corbelIcons[-k] = b;
            return b;
        }

        // the plain closed profiles (index 1..6), extruded in one piece
        static Bitmap SimpleRender(int k, int w, int h, double W, double H, double D, Color bg)
        {
            // Extrudes the 2D profile from CorniceModel.CorbelUnit into a prism W wide and renders
            // it. Fewer than 3 points, or any exception, returns the bitmap as it stands, so the
            // caller always gets an image of the requested size.
            int S = Math.Min(w, h);
            var b = new Bitmap(w, h);
            try
            {
                var p = CorniceModel.CorbelUnit(k);
                if (p.Count < 3) return b;
                // Forces a positive signed area, so the side quads and the cap triangles are wound
                // the same way for every profile.
                if (SketchModel.SignedArea(p) < 0) p.Reverse();
                var poly = new List<Pt2>();
                foreach (var q in p) poly.Add(new Pt2(q.X * D, q.Y * H));   // X = depth out, Y = up
                var mm = new Mesh3();
                int n = poly.Count;
                foreach (var q in poly) mm.Add(CorbelModel.Map('S', q, -W / 2));  // wall face 0..n-1
                foreach (var q in poly) mm.Add(CorbelModel.Map('S', q, W / 2));   // out face n..2n-1
                // Each profile edge becomes a side quad between the two faces; (i + 1) % n closes
                // the loop from the last point back to the first.
                for (int i = 0; i < n; i++) mm.Quad(i, (i + 1) % n, n + (i + 1) % n, n + i);
                foreach (var e in CorbelModel.Ear(poly))
                {
                    // The wall cap takes the ear triangle in reverse order, so it faces the
                    // opposite way from the out cap.
                    mm.Tri(e[2], e[1], e[0]);               // wall cap
                    mm.Tri(n + e[0], n + e[1], n + e[2]);   // out cap
                }
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(bg);
                    var sc3 = new Scene3D();
                    sc3.Mesh(mm, Color.FromArgb(226, 214, 190), true);
                    sc3.Render(g, w, h, 215, 14, false, Math.Max(3, S / 14));
                    return b;
                }
            }
            catch { return b; }
        }

        /// <summary>
        /// Builds the carved corbel mesh at the given size and detail. If building or rendering
        /// throws, the blank or partly drawn bitmap is still returned, and the caller owns it.
        /// </summary>
        static Bitmap RenderCorbel(int i, int w, int h, double W, double H, double D, int detail, Color bg)
        {
            var b = new Bitmap(w, h);
            try
            {
                Mesh3 m = CorbelModel.Build(i, W, H, D, detail);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(bg);
                    var sc = new Scene3D();
                    sc.Mesh(m, Color.FromArgb(226, 214, 190), true);
                    sc.Render(g, w, h, 215, 14, false, Math.Max(3, w / 14));
                }
            }
            catch { }
            return b;
        }

        protected override void Draw(Graphics g, int w, int h)
        {
            // Every repaint reads the controls again, so the preview always matches the current
            // fields, including values not yet accepted.
            CorniceParameters p = Read();
            Color ston = MatColor(cMat, Color.FromArgb(222, 212, 192));
            List<Pt2> prof = CorniceModel.Profile(p, 1.0);
            List<CorniceBlock> blocks = CorniceModel.Blocks(p);

            // The wall is drawn at least 1 m high, and the elevation at least 6 m wide or 1.6 ×
            // the height (3 m gives 6, 5 m gives 8). WT is the drawn wall thickness.
            double Hw = Math.Max(1.0, wallH), W = Math.Max(6.0, Hw * 1.6);
            double WT = 0.30;
            // Example for the top: a 6 m wall, a 0.5 m moulding and a 0.2 m drop give a moulding
            // bottom at 5.3 m.
            double baseZ = p.Placement == CornicePlacement.Base ? 0
                         : p.Placement == CornicePlacement.AtHeight ? p.Elevation
                         : Hw - p.Height - p.DropBelowTop;
            bool doExt = p.Side != CorniceSide.Interior;
            bool doIn = p.Side != CorniceSide.Exterior;
            // Section width covers the wall plus projection and gap on both sides, plus 1.2 m of
            // margin.
            double mW = WT + 2 * (p.Projection + p.Offset) + 1.2;
            // The vertical extent includes a moulding that rises above the wall or sits at a
            // negative elevation, with 0.3 m of margin at each end.
            double mH = Math.Max(Hw, baseZ + p.Height) + 0.30, oY = Math.Min(0, baseZ) - 0.30;
            float top = 46, botm = h - 50, left = 40;
            // One scale fits both the height and the combined section and elevation width. 260 px
            // are kept free at the right when the corbel preview is shown.
            float scale = (float)Math.Min((botm - top) / (mH - oY), (w - 120 - (p.Corbel > 0 ? 260 : 0)) / (mW + W + 1.5));
            Color line = Color.FromArgb(238, 236, 230);
            // The ground line starts where z = 0 falls, then moves up by half of any unused
            // height, which centres the drawing vertically.
            float baseY = botm - (float)((0 - oY) * scale);
            baseY -= (float)Math.Max(0, (botm - top - (mH - oY) * scale) / 2);
            // Stored so PlaceAt maps mouse rows with exactly this scale and ground line.
            eBaseY = baseY; eScale = scale;
            float wx = left, tw = (float)(mW * scale);
            float ex = wx + tw + 50;
            // Elevation mapping: u runs along the wall and v upward, both in metres, with the
            // origin at the elevation's left end on the ground line.
            Func<double, double, PointF> E = (u, v) => new PointF(ex + (float)(u * scale), baseY - (float)(v * scale));
            float wallX = wx + (float)((mW - WT) / 2 * scale);
            // Section mapping: on the outside, depth is measured rightward from the outer wall
            // face; on the inside, leftward from the inner face. The profile is mirrored for the
            // interior.
            Func<double, double, bool, PointF> Sx = (d, v, outside) =>
                outside ? new PointF(wallX + (float)((WT + d) * scale), baseY - (float)(v * scale))
                        : new PointF(wallX - (float)(d * scale), baseY - (float)(v * scale));
            using (var axis = new Pen(Color.FromArgb(210, line), 1.2f))
            {
                g.DrawLine(axis, wx - 10, baseY, wx + tw + 10, baseY);
                g.DrawLine(axis, E(-0.6, 0), E(W + 0.6, 0));
            }
            // wall block in section
            using (var wb = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(80, 78, 74), Color.FromArgb(50, 49, 46)))
                g.FillRectangle(wb, wallX, baseY - (float)(Hw * scale), (float)(WT * scale), (float)(Hw * scale));
            using (var pen = new Pen(Color.FromArgb(220, line), 1.2f))
                g.DrawRectangle(pen, wallX, baseY - (float)(Hw * scale), (float)(WT * scale), (float)(Hw * scale));

            foreach (bool outside in new[] { true, false })
            {
                // Skips whichever side the Side setting leaves out; Both draws the profile twice.
                if (outside ? !doExt : !doIn) continue;
                var pts = new PointF[prof.Count];
                for (int j = 0; j < prof.Count; j++) pts[j] = Sx(prof[j].X, baseZ + prof[j].Y, outside);
                using (var b = new SolidBrush(ston)) g.FillPolygon(b, pts);
                using (var pen = new Pen(line, 1.4f)) g.DrawPolygon(pen, pts);
                using (var b = new SolidBrush(Shade(ston, 0.72)))
                    foreach (CorniceBlock bl in blocks)
                    {
                        // Blocks with their own outline are drawn as polygons. The others are
                        // rectangles spanning depth D0 to D1 and height H0 to H1.
                        if (bl.Shape != null)
                        {
                            var sp = new PointF[bl.Shape.Count];
                            for (int j = 0; j < sp.Length; j++) sp[j] = Sx(bl.Shape[j].X, baseZ + bl.Shape[j].Y, outside);
                            g.FillPolygon(b, sp);
                            using (var pen = new Pen(line, 1.1f)) g.DrawPolygon(pen, sp);
                            continue;
                        }
                        // The depth ends are swapped for the inside so q0 stays the top corner.
                        // Math.Min and Math.Abs then give a valid rectangle after mirroring.
                        PointF q0 = Sx(outside ? bl.D0 : bl.D1, baseZ + bl.H1, outside);
                        PointF q1 = Sx(outside ? bl.D1 : bl.D0, baseZ + bl.H0, outside);
                        g.FillRectangle(b, Math.Min(q0.X, q1.X), q0.Y, Math.Abs(q1.X - q0.X), Math.Max(1, q1.Y - q0.Y));
                        using (var pen = new Pen(line, 1.1f)) g.DrawRectangle(pen, Math.Min(q0.X, q1.X), q0.Y, Math.Abs(q1.X - q0.X), Math.Max(1, q1.Y - q0.Y));
                    }
            }
            using (var b = new SolidBrush(Color.FromArgb(62, 61, 58))) g.FillRectangle(b, E(0, Hw).X, E(0, Hw).Y, (float)(W * scale), (float)(Hw * scale));
            // A sample opening 40% to 60% along the wall. For a 3 m wall, dT = 0.6 and dB = 2.2.
            double dL = W * 0.4, dR = W * 0.6, dT = Math.Min(1.0, Hw * 0.2), dB = Math.Max(dT + 0.4, Math.Min(Hw - 0.6, dT + 1.6));
            using (var b = new SolidBrush(Color.FromArgb(110, 150, 165))) g.FillRectangle(b, E(dL, dB).X, E(dL, dB).Y, (float)((dR - dL) * scale), (float)((dB - dT) * scale));
            using (var pen = new Pen(Color.FromArgb(220, line), 1.2f)) { g.DrawRectangle(pen, E(0, Hw).X, E(0, Hw).Y, (float)(W * scale), (float)(Hw * scale)); g.DrawRectangle(pen, E(dL, dB).X, E(dL, dB).Y, (float)((dR - dL) * scale), (float)((dB - dT) * scale)); }

            List<double[]> spans = new List<double[]> { new[] { 0.0, W } };
            // The run is split only when cutting is on and the moulding's height range overlaps
            // the opening, leaving a 0.05 m gap on each side.
            if (p.CutAtOpenings && dT < baseZ + p.Height && dB > baseZ)
                spans = new List<double[]> { new[] { 0.0, dL - 0.05 }, new[] { dR + 0.05, W } };
            foreach (double[] sp in spans)
            {
                // shade by slope facing the (flat) view: undersides dark, tops light
                for (int j = 0; j < prof.Count; j++)
                {
                    Pt2 a0 = prof[j], a1 = prof[(j + 1) % prof.Count];
                    if (Math.Abs(a0.Y - a1.Y) < 1e-6) continue;
                    double lo = Math.Min(a0.Y, a1.Y), hi = Math.Max(a0.Y, a1.Y);
                    // Horizontal run per unit of rise, turned into a brightness factor from 0.55
                    // to 1.0. A vertical face (slope 0) gives 0.775, a slope of -1 or less gives
                    // 1.0, and a slope of 1 or more gives 0.55.
                    double slope = (a1.X - a0.X) / Math.Max(1e-6, a1.Y - a0.Y);
                    double k = 0.55 + 0.45 * Math.Max(0, Math.Min(1, 0.5 - slope * 0.5));
                    // Edges lying on the wall face (both X under 1 mm) are not shaded.
                    if (a0.X < 0.001 && a1.X < 0.001) continue;
                    PointF q0 = E(sp[0], baseZ + hi), q1 = E(sp[1], baseZ + lo);
                    using (var b = new SolidBrush(Shade(ston, k)))
                        g.FillRectangle(b, q0.X, q0.Y, q1.X - q0.X, Math.Max(1.5f, q1.Y - q0.Y));
                }
                using (var pen = new Pen(line, 1.2f))
                {
                    using (var vpen = new Pen(Color.FromArgb(150, line), 0.8f))
                    {
                        // The overall height extent of the profile gives the outline of each span.
                        double loAll = double.MaxValue, hiAll = double.MinValue;
                        foreach (Pt2 q in prof) { loAll = Math.Min(loAll, q.Y); hiAll = Math.Max(hiAll, q.Y); }
                        g.DrawLine(pen, E(sp[0], baseZ + hiAll), E(sp[1], baseZ + hiAll));   // top
                        g.DrawLine(pen, E(sp[0], baseZ + loAll), E(sp[1], baseZ + loAll));   // bottom
                        g.DrawLine(pen, E(sp[0], baseZ + loAll), E(sp[0], baseZ + hiAll));   // left end
                        g.DrawLine(pen, E(sp[1], baseZ + loAll), E(sp[1], baseZ + hiAll));   // right end
                        for (int j = 0; j < prof.Count; j++)
                        {
                            Pt2 a0 = prof[j], a1 = prof[(j + 1) % prof.Count];
                            // A line is drawn for each flat step longer than 2 cm that lies
                            // strictly inside the top and bottom, never on them.
                            if (Math.Abs(a0.Y - a1.Y) < 1e-6 && Math.Abs(a0.X - a1.X) > 0.02
                                && a0.Y > loAll + 0.005 && a0.Y < hiAll - 0.005)
                                g.DrawLine(vpen, E(sp[0], baseZ + a0.Y), E(sp[1], baseZ + a0.Y));
                        }
                    }
                }
                foreach (CorniceBlock bl in blocks)
                {
                    // Repeat distance is the block's own spacing, or else the larger of 1.2 ×
                    // block size and the block spacing. It is then raised to span / 400, which
                    // caps each run near 400 blocks.
                    double spc = bl.Spacing > 0 ? (double)bl.Spacing : Math.Max((double)p.BlockSize * 1.2, (double)p.BlockSpacing);
                    spc = Math.Max(spc, (sp[1] - sp[0]) / 400);
                    int nb = Math.Max(1, (int)Math.Floor((sp[1] - sp[0]) / spc));
                    // With their own spacing, blocks are centred on the span: a 6 m span with 0.5
                    // spacing gives 12 blocks, the first at 0.25. Otherwise the run starts half a
                    // spacing in.
                    double x = bl.Spacing > 0 ? sp[0] + (sp[1] - sp[0] - (nb - 1) * spc) / 2 : sp[0] + spc / 2;
                    using (var b = new SolidBrush(Shade(ston, bl.Shape != null ? 0.75 : 0.62)))
                        for (; x < sp[1] - (bl.Spacing > 0 ? bl.Width / 2 : spc / 4); x += spc)
                        {
                            PointF q0 = E(x - bl.Width / 2, baseZ + bl.H1), q1 = E(x + bl.Width / 2, baseZ + bl.H0);
                            g.FillRectangle(b, q0.X, q0.Y, Math.Max(1, q1.X - q0.X), Math.Max(1, q1.Y - q0.Y));
                            if (q1.X - q0.X > 3) using (var pen = new Pen(Color.FromArgb(200, line), 1)) g.DrawRectangle(pen, q0.X, q0.Y, Math.Max(1, q1.X - q0.X), Math.Max(1, q1.Y - q0.Y));
                        }
                }
            }

            // Dashed guide at the moulding's mid-height, running from the section's left edge to
            // the elevation's right end.
            using (var dash = new Pen(Color.FromArgb(130, line), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(dash, left, baseY - (float)((baseZ + p.Height / 2) * scale), E(W, baseZ + p.Height / 2).X, baseY - (float)((baseZ + p.Height / 2) * scale));
            using (var pen = new Pen(line, 1.2f))
            using (var f = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (var bb = new SolidBrush(line))
            {
                // Dimension from the ground to the moulding bottom, labelled with baseZ.
                PointF d0 = E(-0.35, 0), d1 = E(-0.35, baseZ);
                g.DrawLine(pen, d0, d1); g.DrawLine(pen, d0.X - 5, d0.Y, d0.X + 5, d0.Y); g.DrawLine(pen, d1.X - 5, d1.Y, d1.X + 5, d1.Y);
                g.DrawString(baseZ.ToString("0.00") + " m", f, bb, d1.X - 2, (d0.Y + d1.Y) / 2 - 8, new StringFormat { Alignment = StringAlignment.Far });
                // Wall-height dimension just right of the elevation.
                PointF w0 = E(W + 0.3, 0), w1 = E(W + 0.3, Hw);
                using (var pen2 = new Pen(line, 1.1f)) { g.DrawLine(pen2, w0, w1); g.DrawLine(pen2, w1.X - 4, w1.Y, w1.X + 4, w1.Y); g.DrawLine(pen2, w0.X - 4, w0.Y, w0.X + 4, w0.Y); }
                using (var bb2 = new SolidBrush(line)) g.DrawString("wall " + Hw.ToString("0.00") + " m", Font, bb2, w1.X + 6, (w0.Y + w1.Y) / 2 - 8);
            }

            using (var fs = new Font("Segoe UI", 8.5f))
            {
                using (var bb = new SolidBrush(line))
                {
                    g.DrawString("SECTION", fs, bb, left, top - 30);
                    g.DrawString("ELEVATION  ·  click or drag to place the moulding", fs, bb, ex, top - 30);
                    g.DrawString(p.Height.ToString("0.00") + " m high · " + (p.Projection + p.Offset).ToString("0.00") + " m out", fs, bb, left, h - 40);
                }
            }
            string where = (int)p.Placement == 0 ? "top of the wall" : p.Placement == CornicePlacement.Base ? "base of the wall" : "at " + p.Elevation.ToString("0.00") + " m";
            if (p.Corbel > 0)
            {
                // Same index mapping as the combo: 7 and up are carved at index − 7, and 1 to 6
                // are simple profiles.
                bool carved = p.Corbel >= 7;
                int ci = carved ? p.Corbel - 7 : p.Corbel;
                double reach = Math.Max(0.05, p.CorbelReach * p.Projection);
                // The key includes every value the corbel render depends on. While it is
                // unchanged, the 240 px bitmap is reused instead of rendered on each repaint, and
                // the old bitmap is disposed before it is replaced.
                string ck = (carved ? "c" : "s") + ci + "|" + p.CorbelWidth + "|" + p.CorbelDrop + "|" + reach + "|" + p.BlockSize;
                if (ck != corbelKey)
                {
                    if (corbelView != null) corbelView.Dispose();
                    corbelView = carved
                        ? RenderCorbel(ci, 240, 240, p.CorbelWidth, p.CorbelDrop, reach, 1, Color.FromArgb(36, 38, 44))
                        : SimpleRender(ci, 240, 240, Math.Max(0.05, (double)(p.CorbelWidth > 0 ? p.CorbelWidth : 0.22)), Math.Max(0.08, (double)(p.CorbelDrop > 0 ? p.CorbelDrop : 0.42)), reach, Color.FromArgb(36, 38, 44));
                    corbelKey = ck;
                }
                int cx = w - 250, cy = 34;
                g.DrawImage(corbelView, new Rectangle(cx, cy, corbelView.Width, corbelView.Height));
                using (var cpen = new Pen(Color.FromArgb(200, line), 1f)) g.DrawRectangle(cpen, cx, cy, 240, 240);
                // Carved corbels take their name from the catalog, and simple ones from the combo
                // item text at the same index.
                string cap = carved ? CorbelModel.Catalog[ci].Name : (ci < cCorbel.Items.Count ? cCorbel.Items[ci].ToString() : "");
                using (var cf = new Font("Segoe UI", 8f)) using (var cb = new SolidBrush(line))
                    g.DrawString(cap, cf, cb, cx + 4, cy + 242);
            }
            Info.Text = CorniceModel.Names[(int)p.Profile] + " · " + where + " · " + (p.Side == CorniceSide.Both ? "both sides" : p.Side == CorniceSide.Interior ? "interior" : "exterior");
        }

        static Color Shade(Color c, double k)
        {
            // Scales each channel by k and caps it at 255. The result is opaque because the alpha
            // is not carried over.
            return Color.FromArgb((int)Math.Min(255, c.R * k), (int)Math.Min(255, c.G * k), (int)Math.Min(255, c.B * k));
        }
    }
}
