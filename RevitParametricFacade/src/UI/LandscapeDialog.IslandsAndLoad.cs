/*
 * Maps shape positions to ground-island positions and edits height spots, height areas and height
 * lines on the sketch canvas. It also paints non-ground shapes with widths measured in metres and
 * copies a saved LandscapeParameters set into the dialog's controls. Sculpt edits go through
 * EditSculpt or ApplySculpt: each changes the selected canvas shape, clears piecesKey and calls
 * Changed, and SyncSculpt pushes shape values back into the sliders under the syncing flag. LoadP
 * raises Loading while it fills controls and calls LoadPattern and LoadExtras, and LoadExtras
 * calls LoadPaving. Each of these saves and restores Loading itself, so the nested calls keep the
 * outer value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class LandscapeDialog : DialogBase
    {
        // A material's colour is looked up by its name: the built-in palette first, then Pelvatra's catalogue.
        Color MatColorOf(string name, Color fallback)
        {
            // Names compare exactly and the first palette entry with that name wins; the colour
            // built from R, G and B is fully opaque.
            foreach (var m in Materials)
                if (m.Name == name) return Color.FromArgb(m.R, m.G, m.B);
            // When neither the palette nor the catalogue lookup finds the name, the caller's
            // fallback colour comes back unchanged.
            var a = MaterialCatalog.FindPelvatra(name);
            return a == null ? fallback : Color.FromArgb(a.R, a.G, a.B);
        }

        // the closed ground shapes, counted in drawing order
        int IslandIndex(int shape)
        {
            // Counts closed ground shapes strictly before position `shape`, which is that shape's
            // island number when it is an island. For shapes [closed ground, height spot, closed
            // ground], IslandIndex(2) is 1. A position past the end gives the total island count.
            var i = 0;
            for (var k = 0; k < shape && k < canvas.Shapes.Count; k++)
                if (canvas.Shapes[k].Closed && LandscapeModel.IsGround(canvas.Shapes[k])) i++;
            return i;
        }
        /// <summary>
        /// The inverse of IslandIndex: `island` is counted down at each closed ground shape until
        /// it hits zero. With the list above, island 1 gives position 2. A negative or too-large
        /// island never reaches zero and gives -1.
        /// </summary>
        int ShapeOfIsland(int island)
        {
            for (var k = 0; k < canvas.Shapes.Count; k++)
                if (canvas.Shapes[k].Closed && LandscapeModel.IsGround(canvas.Shapes[k]))
                    if (island-- == 0) return k;
            return -1;
        }
        /// <summary>
        /// Zero and positive values get a leading +, and negatives keep their own minus. The format
        /// keeps one or two decimals, so 2 gives "+2.0" and -0.25 gives "-0.25".
        /// </summary>
        static string Sign(double v) => (v >= 0 ? "+" : "") + v.ToString("0.0#");

        /// <summary>
        /// Use 1 has a fixed colour. Use 3 picks by the sign of Peak + Base, so Peak 2 and Base -3
        /// give a sum of -1 and the first colour. Every other use picks by the sign of Peak alone.
        /// </summary>
        static Color UseColor(SketchShape s)
        {
            if (s.Use == 1) return Color.FromArgb(38, 166, 170);            // a pattern line
            if (s.Use == 3) return s.Peak + s.Base < 0
                    ? Color.FromArgb(52, 120, 200) : Color.FromArgb(196, 120, 52);
            return s.Peak < 0 ? Color.FromArgb(44, 118, 206) : Color.FromArgb(214, 128, 48);
        }

        // switching what a shape is brings it to sensible values — a fresh height spot or line
        // takes the last height and style used, and going back to ground resets its height
        void SetUse(SketchShape x, int u)
        {
            // Choosing the use a shape already has returns early, so its heights and style are
            // kept rather than reset.
            if (x.Use == u) return;
            x.Use = u;
            switch (u)
            {
                // A height spot or area takes the last height and style; its radius is left as
                // drawn.
                case 2: x.Peak = lastH; x.Style = lastStyle; break;
                // Both ends of a new height line start at the last height. Only a non-circle takes
                // lastR, because a circle's R is its own radius.
                case 3: x.Peak = lastH; x.Base = lastH; x.Style = lastStyle;
                    if (x.Kind != SketchKind.Circle) x.R = lastR; break;
                // Use 1 has no case here, so only the Use value changes for it.
                case 0: x.Peak = 1.5; x.Base = 0; x.Style = 0; x.Profile = 0; break;
            }
        }

        // new shapes take what is chosen in What you draw; an open shape asked to be a height area
        // becomes a height line
        void NewShapeDefaults()
        {
            // While loading, the loaded shapes are only recorded as known, so a later call will
            // not give them defaults.
            if (Loading) { knownShapes = canvas.Shapes.Count; return; }
            // The combo index is clamped into UseOfMode, so no selection (-1) maps to the first
            // entry.
            var u = UseOfMode[Math.Max(0, Math.Min(UseOfMode.Length - 1, cUse.SelectedIndex))];
            // Only shapes appended since the last call are visited, starting at knownShapes.
            for (var i = knownShapes; i < canvas.Shapes.Count; i++)
            {
                var s = canvas.Shapes[i];
                // Shapes that already have a use keep it.
                if (s.Use != 0) continue;
                var use = u;
                // A height area needs a closed outline, so an open shape drawn in that mode
                // becomes a height line (use 3).
                if (use == 2 && !s.Closed) use = 3;
                if (use == 0) continue;
                SetUse(s, use);
                // A circle made into a height spot with a radius under 0.3 m is set to 3.0 m; for
                // example, 0.1 becomes 3.0.
                if (use == 2 && s.Kind == SketchKind.Circle && s.R < 0.3) s.R = 3.0;
            }
            // Recording the count makes the next call start after these shapes.
            knownShapes = canvas.Shapes.Count;
        }

        // the picked shape, when it is one this tab edits
        SketchShape SelectedSculpt()
        {
            var i = canvas.Selected;
            // A selection outside the shape list, such as -1 for nothing picked, gives null.
            if (i < 0 || i >= canvas.Shapes.Count) return null;
            var s = canvas.Shapes[i];
            return s.Use == 2 || s.Use == 3 || s.Use == 1 ? s : null;     // a pattern line counts too: it always had a height
        }
        // one edit, one save — the sliders and what the pickers already hold agree
        void EditSculpt(Action<SketchShape> e)
        {
            // Does nothing unless the selection is a spot, area, height line or pattern line.
            if (SelectedSculpt() == null) return;
            canvas.EditSelected(e);
            // piecesKey is cleared on every shape-changing path in this file, together with
            // Changed.
            piecesKey = null;
            // The controls are refreshed from the edited shape before Changed runs.
            SyncSculpt();
            Changed();
        }
        void ApplySculpt()
        {
            var s = SelectedSculpt();
            // Pattern lines are selectable but the sliders leave them unchanged.
            if (s == null || s.Use == 1) return;
            // Slider values are read once here so the edit lambda uses exactly these numbers.
            double h = (double)nSH.Value, h2 = (double)nSH2.Value;
            var r = (double)nSR.Value;
            // No style selected (-1) is stored as style 0.
            var st = Math.Max(0, cSB.SelectedIndex);
            canvas.EditSelected(y =>
            {
                y.Peak = h;
                y.Style = st;
                // Only height lines take the second height; a spot or area keeps its Base.
                if (y.Use == 3)
                {
                    y.Base = h2;
                    if (y.Kind != SketchKind.Circle) y.R = r;     // a height line brings its width from the slider
                }
                // A circle's radius follows the slider for spots and lines alike. The 1e-6
                // tolerance skips writing a value that is already equal.
                if (y.Kind == SketchKind.Circle && Math.Abs(y.R - r) > 1e-6) y.R = r;
            });
            // These become the starting values SetUse gives the next height spot or line.
            lastH = h; lastStyle = st;
            // lastR is taken only from non-circular height lines, matching SetUse, which applies
            // it only to those.
            if (s.Use == 3 && s.Kind != SketchKind.Circle) lastR = r;
            piecesKey = null; Changed();
        }
        void SyncSculpt()
        {
            var s = SelectedSculpt();
            // The previous syncing value is restored in finally, so nested calls keep the outer
            // flag and an exception does not leave it set.
            var was = syncing; syncing = true;
            try
            {
                var spot = s != null && s.Use == 2;
                var line = s != null && s.Use == 3;
                if (s == null)
                    lSculpt.Text = Loc.T("Pick “Height spot or area” or “Height line” in What you draw, draw on the floor, then select one here to set it. Right-click any shape to change what it is.");
                else if (s.Use == 1)
                    lSculpt.Text = Loc.T("A pattern line or shape: choose “Your lines and shapes” in Driven by, or keep a free path / clearings (Parametric pattern).");
                else if (spot)
                    lSculpt.Text = Loc.T(s.Kind == SketchKind.Circle
                        ? "Height spot: drag its centre to move it, its edge handle for the reach."
                        : "Height area: the ground follows the shape, highest (or deepest) at its heart. Drag its nodes.");
                else
                    lSculpt.Text = Loc.T("Height line: the height changes from its start to its end. Drag its nodes to shape it.");
                // Slider values are written only for spots and lines; for other shapes they keep
                // old values and are hidden below.
                if (spot || line)
                {
                    DialogBase.Set(nSH, s.Peak); DialogBase.Set(nSH2, s.Base);
                    // A stored style outside BumpNames is clamped to the nearest valid entry.
                    cSB.SelectedIndex = Math.Max(0, Math.Min(LandscapeModel.BumpNames.Length - 1, s.Style));
                    // The shown size is at least 0.2 m. A non-circle with R of 0 or less shows
                    // 3.0, the same default PaintSpecial uses for the band, and R 0.1 shows 0.2.
                    DialogBase.Set(nSR, s.Kind == SketchKind.Circle ? Math.Max(0.2, s.R)
                        : Math.Max(0.2, (s.R > 0 ? s.R : 3.0)));
                    Labels[nSH].Text = line ? "At the start of the line (m)" : "Raise (+) or dip (−) (m)";
                    Labels[nSR].Text = line ? "Reach either side (m)" : "Radius (m)";
                }
                // bSculpt is null-checked; the parent of its first element is shown only for spots
                // and lines.
                if (bSculpt != null) Vis(bSculpt[0].Parent, spot || line);
                // The second height, the line's end, is shown only for height lines.
                Vis(nSH, spot || line); Vis(nSH2, line);
                // the size row: a spot's radius, a line's reach
                Vis(nSR, line || spot && s.Kind == SketchKind.Circle);
                Vis(cSB, spot || line);
            }
            finally { syncing = was; }
        }

        // height areas, height lines and pattern lines drawn in their own colour — a height area as
        // shades fading from its heart, a height line as a band as wide as it reaches
        bool PaintSpecial(Graphics g, SketchShape s, int k, PointF[] q)
        {
            // False means nothing was drawn here: ground shapes and shapes with fewer than two
            // screen points.
            if (LandscapeModel.IsGround(s) || q.Length < 2) return false;
            var c = UseColor(s);
            var on = k == canvas.Selected;
            // how many screen pixels one metre is at this zoom — the widths below are set in metres
            var o = canvas.ToScreen(new Pt2(0, 0)); var m1 = canvas.ToScreen(new Pt2(1, 0));
            // px is the screen distance from the origin to the point (1, 0), so metres times px
            // gives pixels. At 40 px per metre, a 3 m reach band is 240 px wide.
            var px = (float)Math.Sqrt((m1.X - o.X) * (m1.X - o.X) + (m1.Y - o.Y) * (m1.Y - o.Y));
            // A height area needs a closed outline of at least three points. An open use-2 shape
            // falls through to the dashed pattern drawing at the end.
            if (s.Use == 2 && s.Closed && q.Length >= 3)
            {
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(q);
                    using (var br = new PathGradientBrush(path))
                    {
                        // The gradient centre is the plain average of the screen vertices; for a
                        // circle it is the screen position of the shape's point At(0) instead.
                        float cx = 0, cy = 0;
                        foreach (var v in q) { cx += v.X; cy += v.Y; }
                        cx /= q.Length; cy /= q.Length;
                        if (s.Kind == SketchKind.Circle) { var ce = canvas.ToScreen(s.At(0)); cx = ce.X; cy = ce.Y; }
                        br.CenterPoint = new PointF(cx, cy);
                        // The fill fades from alpha 170 (selected) or 130 at the centre to alpha
                        // 18 at the outline.
                        br.CenterColor = Color.FromArgb(on ? 170 : 130, c);
                        br.SurroundColors = new[] { Color.FromArgb(18, c) };
                        g.FillPath(br, path);
                    }
                    using (var hp = new Pen(Color.FromArgb(80, c), 1f) { DashStyle = DashStyle.Dot })
                    {
                        float cx = 0, cy = 0;
                        foreach (var v in q) { cx += v.X; cy += v.Y; }
                        cx /= q.Length; cy /= q.Length;
                        if (s.Kind == SketchKind.Circle) { var ce = canvas.ToScreen(s.At(0)); cx = ce.X; cy = ce.Y; }
                        // Three dotted rings scale the outline toward the centre by 1/4, 2/4 and
                        // 3/4. A vertex 100 px from the centre gets ring points at 25, 50 and 75
                        // px.
                        for (var ring = 1; ring <= 3; ring++)
                        {
                            var f = ring / 4f;
                            var ln = new PointF[q.Length];
                            for (var i = 0; i < q.Length; i++)
                                ln[i] = new PointF(cx + (q[i].X - cx) * f, cy + (q[i].Y - cy) * f);
                            g.DrawPolygon(hp, ln);
                        }
                    }
                }
                // The selected shape is outlined in Accent with a thicker pen.
                using (var pen = new Pen(on ? Accent : c, on ? 2.2f : 1.6f)) g.DrawPolygon(pen, q);
                return true;
            }
            if (s.Use == 3)
            {
                // a height line is a band, drawn at the width it really reaches on either side
                var wpx = (float)(Math.Max(0.2, (s.R > 0 ? s.R : 3.0)) * 2.0 * px);
                using (var wide = new Pen(Color.FromArgb(on ? 70 : 46, c), Math.Max(2f, wpx)))
                {
                    wide.LineJoin = LineJoin.Round; wide.StartCap = LineCap.Round; wide.EndCap = LineCap.Round;
                    if (s.Closed) g.DrawPolygon(wide, q);
                    else g.DrawLines(wide, q);
                }
                using (var pen = new Pen(on ? Accent : c, on ? 2.4f : 2f))
                {
                    pen.LineJoin = LineJoin.Round;
                    // Open height lines get an arrowhead at the end point, showing the direction
                    // from start height to end height.
                    if (!s.Closed) pen.CustomEndCap = new AdjustableArrowCap(4f, 5f);
                    if (s.Closed) g.DrawPolygon(pen, q);
                    else g.DrawLines(pen, q);
                }
                return true;
            }
            // The remaining shapes (pattern lines and anything not handled above) get a track
            // nGuidePath metres wide, drawn only for open shapes with a positive value.
            var track = (double)nGuidePath.Value;
            if (!s.Closed && track > 0)
                using (var wide = new Pen(Color.FromArgb(40, c), (float)(track * px)))
                {
                    wide.LineJoin = LineJoin.Round; wide.StartCap = LineCap.Round; wide.EndCap = LineCap.Round;
                    g.DrawLines(wide, q);
                }
            // Closed pattern shapes get a wash, stronger (alpha 60 instead of 26) when
            // chkGuideClear is checked.
            if (s.Closed && q.Length >= 3)
                using (var wash = new SolidBrush(Color.FromArgb(chkGuideClear.Checked ? 60 : 26, c)))
                    g.FillPolygon(wash, q);
            using (var pen = new Pen(on ? Accent : c, on ? 2.4f : 2f) { DashStyle = DashStyle.Dash })
            {
                // A closed shape with fewer than three points is drawn as lines instead of a
                // polygon.
                if (s.Closed && q.Length >= 3) g.DrawPolygon(pen, q);
                else g.DrawLines(pen, q);
            }
            return true;
        }

        void LoadP(LandscapeParameters p)
        {
            var was = Loading; Loading = true;
            // The canvas receives the results of Clone() rather than p's own shape instances.
            canvas.Shapes.Clear();
            foreach (var s in p.Shapes) canvas.Shapes.Add(s.Clone());
            // Loaded shapes count as known, so NewShapeDefaults will not give them the current
            // drawing mode.
            knownShapes = canvas.Shapes.Count;
            cUse.SelectedIndex = 0;
            canvas.Background = LandscapeModel.FloorLoops(p);
            canvas.BackgroundLabel = Loc.T("Floor");
            // The grid is always reset to 0.5 rather than read from p.
            DialogBase.Set(nGrid, 0.5);
            DialogBase.Set(nGap, p.Gap);
            DialogBase.Set(nSmooth, p.Smooth);
            // Index 1 is selected unless AsMass is false.
            cCat.SelectedIndex = p.AsMass != false ? 1 : 0;
            // The last tool is selected only when the combo already holds an item for every tool.
            if (cTool.Items.Count >= Tools.Length) cTool.SelectedIndex = Tools.Length - 1;
            LoadPattern(p);
            LoadExtras(p);
            closeLines.Load(p.CloseOn, p.CloseLines);
            // Loading is restored before the zoom, SyncFields and Changed, so those run under the
            // caller's flag.
            Loading = was;
            piecesKey = null;
            canvas.ZoomExtents();
            SyncFields();
            Changed();
        }

        void LoadPattern(LandscapeParameters p)
        {
            var was = Loading; Loading = true;
            // Each saved index is clamped into range, so an out-of-range value selects the nearest
            // valid entry.
            cCells.SelectedIndex = Math.Max(0, Math.Min(LandscapeModel.CellNames.Length - 1, p.CellMode));
            cPatOn.SelectedIndex = Math.Max(0, Math.Min(2, p.PatternOn));
            cOut.SelectedIndex = Math.Max(0, Math.Min(3, p.CellOutput));
            cDriver.SelectedIndex = Math.Max(0, Math.Min(LandscapeModel.DriverNames.Length - 1, p.CellDriver));
            DialogBase.Set(nCellSize, p.CellSize);
            DialogBase.Set(nCellAngle, p.CellAngle);
            DialogBase.Set(nCellGap, p.CellGap);
            // Fractions are stored and percentages shown, so ScaleMin 0.8 appears as 80.
            DialogBase.Set(nScMin, p.ScaleMin * 100);
            DialogBase.Set(nScMax, p.ScaleMax * 100);
            DialogBase.Set(nCellMin, p.CellMin);
            DialogBase.Set(nCellMax, p.CellMax);
            DialogBase.Set(nVoidMin, p.VoidMin);
            DialogBase.Set(nVoidMax, p.VoidMax);
            DialogBase.Set(nMix, p.MixThreshold * 100);
            DialogBase.Set(nCellWall, p.CellWall);
            DialogBase.Set(nAttX, p.AttX * 100);
            DialogBase.Set(nAttY, p.AttY * 100);
            DialogBase.Set(nAttR, p.AttR * 100);
            DialogBase.Set(nDirA, p.DriverAngle);
            DialogBase.Set(nFreq, p.Frequency);
            DialogBase.Set(nCSeed, p.CellSeed);
            // Missing image or point strings become empty.
            patImg = p.PatternImage ?? "";
            shpImg = p.ShapeImage ?? "";
            shpPts = p.ShapePts ?? "";
            cImgFit.SelectedIndex = Math.Max(0, Math.Min(2, p.ImageFit));
            DialogBase.Set(nImgContrast, p.ImageContrast);
            DialogBase.Set(nShapeThr, p.ShapeThreshold * 100);
            // ImgInfo runs after the image fields are set.
            ImgInfo();
            DialogBase.Set(nGuideReach, p.GuideReach);
            DialogBase.Set(nGuidePath, p.GuidePath);
            chkGuideClear.Checked = p.GuideClear;
            cellPts = Copy(p.CellPoints);
            chkInv.Checked = p.CellInvert;
            chkCellsFlat.Checked = p.CellsOnFlat;
            SelectMaterial(cCellMat, p.CellMaterial);
            SelectMaterial(cVoidMat, p.VoidMaterial);
            // The pattern example combo always returns to its first entry.
            cPatEx.SelectedIndex = 0;
            Loading = was;
        }

        void LoadExtras(LandscapeParameters p)
        {
            var was = Loading; Loading = true;
            // Clamps into the combo's own item range: 7 with four items gives 3, and -2 gives 0.
            Func<ComboBox, int, int> clamp = (c, v) => Math.Max(0, Math.Min(c.Items.Count - 1, v));
            DialogBase.Set(nTSp, p.TreeSpacing);
            cTLayout.SelectedIndex = clamp(cTLayout, p.TreeLayout);
            cTWhere.SelectedIndex = clamp(cTWhere, p.TreeWhere);
            DialogBase.Set(nTEdge, p.TreeEdge);
            cTShape.SelectedIndex = clamp(cTShape, p.TreeShape);
            DialogBase.Set(nTSize, p.TreeSize);
            DialogBase.Set(nTVary, p.TreeVary);
            DialogBase.Set(nTAngle, p.TreeAngle);
            chkTTurn.Checked = p.TreeTurnRandom;
            DialogBase.Set(nTWall, p.TreeWall);
            DialogBase.Set(nTH0, p.TreeHMin);
            // The maximum height is kept no lower than the minimum, so HMin 4 with HMax 3 shows 4
            // and 4.
            DialogBase.Set(nTH1, Math.Max(p.TreeHMin, p.TreeHMax));
            cTHBy.SelectedIndex = clamp(cTHBy, p.TreeHeightBy);
            DialogBase.Set(nTSoil, p.TreeSoilDrop);
            DialogBase.Set(nTTiers, p.TreeTiers);
            DialogBase.Set(nTStep, p.TreeTierStep);
            chkTSeat.Checked = p.TreeSeat;
            DialogBase.Set(nTSeatH, p.TreeSeatHeight);
            DialogBase.Set(nTSeatW, p.TreeSeatWidth);
            SelectMaterial(cTMat, p.TreeMaterial);
            SelectMaterial(cTSoilMat, p.SoilMaterial);
            cBMode.SelectedIndex = clamp(cBMode, p.BenchMode);
            DialogBase.Set(nBFrom, p.BenchFrom);
            DialogBase.Set(nBTo, p.BenchTo);
            DialogBase.Set(nBRound, p.BenchRound);
            DialogBase.Set(nBLevels, p.BenchLevels);
            DialogBase.Set(nBLen, p.BenchLength);
            DialogBase.Set(nBGap, p.BenchGap);
            DialogBase.Set(nBArc, p.BenchArc);
            DialogBase.Set(nBH, p.BenchHeight);
            DialogBase.Set(nBW, p.BenchWidth);
            chkBBack.Checked = p.BenchBack;
            DialogBase.Set(nBBackH, p.BenchBackHeight);
            SelectMaterial(cBMat, p.BenchMaterial);
            // Paving, rises and lamps load from inside LoadExtras, while Loading is still raised.
            LoadPaving(p);
            Loading = was;
        }

        void LoadPaving(LandscapeParameters p)
        {
            var was = Loading; Loading = true;
            Func<ComboBox, int, int> clamp = (c, v) => Math.Max(0, Math.Min(c.Items.Count - 1, v));
            cPave.SelectedIndex = clamp(cPave, p.Pave);
            cPaveWhere.SelectedIndex = clamp(cPaveWhere, p.PaveWhere);
            cPaveDrv.SelectedIndex = clamp(cPaveDrv, p.PaveDriver);
            DialogBase.Set(nPvSize, p.PaveSize);
            DialogBase.Set(nPvJoint, p.PaveJoint);
            DialogBase.Set(nPvThick, p.PaveThickness);
            DialogBase.Set(nPvAngle, p.PaveAngle);
            DialogBase.Set(nPvVary, p.PaveVary);
            DialogBase.Set(nPvMix, p.PaveMix);
            DialogBase.Set(nPvSeed, p.PaveSeed);
            // The attractor position and radius are stored as fractions and shown as percentages,
            // as in LoadPattern.
            DialogBase.Set(nPvAX, p.PaveAttX * 100);
            DialogBase.Set(nPvAY, p.PaveAttY * 100);
            DialogBase.Set(nPvAR, p.PaveAttR * 100);
            DialogBase.Set(nPvFreq, p.PaveFreq);
            DialogBase.Set(nPvPlanter, p.PavePlanter);
            DialogBase.Set(nPvRound, p.PaveRound);
            DialogBase.Set(nPvBar, p.PaveBar);
            DialogBase.Set(nPvMin, p.PaveMinSize);
            DialogBase.Set(nPvMax, p.PaveMaxSize);
            DialogBase.Set(nPvRot0, p.PaveRot0);
            DialogBase.Set(nPvRot1, p.PaveRot1);
            DialogBase.Set(nPvScale, p.PaveScale);
            DialogBase.Set(nPvThr, p.PaveThreshold);
            chkPvInv.Checked = p.PaveInvert;
            SelectMaterial(cPaveMat, p.PaveMaterial);
            SelectMaterial(cPaveMat2, p.PaveMaterial2);
            SelectMaterial(cPaveJMat, p.PaveJointMaterial);
            pavePts = Copy(p.PavePoints);
            // The same item-range clamp, written inline.
            cRise.SelectedIndex = Math.Max(0, Math.Min(cRise.Items.Count - 1, p.RiseMode));
            cLamp.SelectedIndex = Math.Max(0, Math.Min(cLamp.Items.Count - 1, p.LampType));
            cLampWhere.SelectedIndex = Math.Max(0, Math.Min(cLampWhere.Items.Count - 1, p.LampWhere));
            cRiseShape.SelectedIndex = Math.Max(0, Math.Min(cRiseShape.Items.Count - 1, p.RiseShape));
            DialogBase.Set(nRiseBack, p.RiseBack);
            DialogBase.Set(nRiseLen, p.RiseLength);
            DialogBase.Set(nRiseH, p.RiseHeight);
            DialogBase.Set(nRiseW, p.RiseWidth);
            DialogBase.Set(nRiseRamp, p.RiseRamp);
            DialogBase.Set(nRiseGap, p.RiseGap);
            DialogBase.Set(nRiseOff, p.RiseOffset);
            DialogBase.Set(nRiseEdge, p.RiseEdge);
            DialogBase.Set(nLampSp, p.LampSpacing);
            DialogBase.Set(nLampH, p.LampHeight);
            DialogBase.Set(nLampOff, p.LampOffset);
            SelectMaterial(cRiseMat, p.RiseMaterial);
            SelectMaterial(cLampMat, p.LampMaterial);
            SelectMaterial(cLightMat, p.LightMaterial);
            Loading = was;
        }
    }
}
