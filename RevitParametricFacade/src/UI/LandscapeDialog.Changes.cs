/*
 * Handles changes to the landscape dialog's settings, works out the pattern cells in the
 * background and paints the plan. OnChanged syncs the closing-lines editor, shows or hides
 * controls for the pattern, trees, benches, paving, rises and lamps, and clears a chosen example
 * once the settings drift from it. It then asks PatternCells for cells. PatternCells builds a key
 * from the settings, puts the request into fields guarded by jobLock and wakes the background
 * Worker. Worker returns its results to the UI thread with BeginInvoke, where they are kept only
 * if their key still equals jobKey. ShowCellInfo writes the counts, while DrawZones and
 * DrawCloseLines draw on the plan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // Describes a terrain and the things on it.
    public partial class LandscapeDialog : DialogBase
    {
        // Draws the closing lines over the floor's bounding box, a dark shade under a gold line.
        void DrawCloseLines(Graphics g, Func<Pt2, PointF> S)
        {
            // Nothing is drawn when there are no closing lines, when they are switched off, or
            // when the pattern list is at its first entry or has no selection.
            if (closeLines == null || !closeLines.On || cCells == null || cCells.SelectedIndex <= 0) return;
            // The box starts at the opposite extremes, so the first floor point sets all four
            // bounds.
            double ax = double.MaxValue, ay = double.MaxValue, bx = double.MinValue, by = double.MinValue;
            foreach (List<Pt2> lp in LandscapeModel.FloorLoops(basis))
            {
                foreach (Pt2 p in lp) { ax = Math.Min(ax, p.X); bx = Math.Max(bx, p.X); ay = Math.Min(ay, p.Y); by = Math.Max(by, p.Y); }
            }
            // With no floor points, bx stays at MinValue and this returns; a box with zero width
            // or zero height also returns.
            if (!(bx > ax) || !(by > ay)) return;
            // Both pens are disposed after the loop; the 4.2 px dark shade is drawn first so the
            // 2.4 px gold line sits on a dark halo.
            using (Pen shade = new Pen(Color.FromArgb(150, 0, 0, 0), 4.2f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            using (Pen line = new Pen(ClosingLinesEditor.LineGold, 2.4f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            foreach (List<Pt2> poly in ClosingLinesEditor.Placed(true, closeLines.Lines, bx - ax, by - ay))
            {
                PointF[] pts = new PointF[poly.Count];
                // Placed gives points relative to the box corner, so each one is shifted by ax,
                // ay. For a box from (2,3) to (12,8), Placed gets 10 by 5, and a point (1,1) is
                // drawn at (3,4).
                for (int i = 0; i < poly.Count; i++) pts[i] = S(new Pt2(poly[i].X + ax, poly[i].Y + ay));
                g.DrawLines(shade, pts);
                g.DrawLines(line, pts);
            }
        }

        protected override void OnChanged()
        {
            closeLines.Sync();
            ShowCard(closeLines.Card, cCells.SelectedIndex > 0);
            // Math.Max(0, …) turns an empty selection (-1) into the first entry; the same guard is
            // used on the other combo indices below.
            canvas.Tool = Tools[Math.Max(0, cTool.SelectedIndex)];
            canvas.GridStep = (double)nGrid.Value;
            canvas.Visible = !chk3D.Checked;
            canvas.Cursor = canvas.Tool == SketchTool.Select ? Cursors.Default : Cursors.Cross;

            SketchShape cur; Current(out cur);
            // The profile combo's index is cast straight to LandProfile, so its items must stay in
            // the enum's order.
            LandProfile prof = (LandProfile)Math.Max(0, cProfile.SelectedIndex);
            Vis(nEdge, prof != LandProfile.Flat);
            // The direction box appears only when no sketch shape is current and the profile is
            // Ridge, Ramp or Waves.
            Vis(nDir, cur == null && (prof == LandProfile.Ridge || prof == LandProfile.Ramp || prof == LandProfile.Waves));
            bool pat = cCells.SelectedIndex > 0;
            int oi = Math.Max(0, cOut.SelectedIndex);
            int drv = Math.Max(0, cDriver.SelectedIndex);
            // For output index 0 or 1 only the open-cell sizes show, for 2 only the void settings
            // show, and for 3 both show along with the mix box.
            bool open = oi != 2, fill = oi >= 2;
            foreach (Control c in new Control[] { cOut, cDriver, nCellSize, nCellAngle, nCellGap,
                nScMin, nScMax, nCellWall, chkInv, chkCellsFlat, cCellMat, nCSeed, cPatOn }) Vis(c, pat);
            ShowCard(secDrive, pat); ShowCard(secCellsOut, pat); ShowCard(secPatMat, pat);
            // This runs after the loop above has shown chkCellsFlat, so for pattern-on index 1 it
            // hides the box again.
            if (pat && cPatOn.SelectedIndex == 1) Vis(chkCellsFlat, false);
            Vis(nCellMin, pat && open); Vis(nCellMax, pat && open);
            Vis(nVoidMin, pat && fill); Vis(nVoidMax, pat && fill); Vis(cVoidMat, pat && fill);
            Vis(nMix, pat && oi == 3);
            // Some drivers and patterns need an attractor point.
            int pTyp = Math.Max(0, cCells.SelectedIndex);
            // Drivers 1, 9 and 10 and pattern types 13 to 15 all place the X and Y attractor
            // boxes; only driver 1 also shows the radius and the point buttons.
            bool needsPt = drv == 1 || drv == 9 || drv == 10 || pTyp == 13 || pTyp == 14 || pTyp == 15;
            Vis(nAttX, pat && needsPt); Vis(nAttY, pat && needsPt);
            Vis(nAttR, pat && drv == 1);
            Vis(bCellPts[0].Parent, pat && drv == 1);
            // The picture card is shown with any pattern; its settings only where a picture is used.
            bool usesPic = pat && (drv == 8 || pTyp == 18);
            Vis(bImg[0].Parent, pat);
            Vis(lblImg, usesPic);
            Vis(cImgFit, pat && drv == 8 && patImg.Length > 0); Vis(nImgContrast, pat && drv == 8 && patImg.Length > 0);
            Vis(nShapeThr, pat && pTyp == 18 && shpImg.Length > 0);
            Vis(nDirA, pat && (drv == 2 || drv == 5));
            Vis(nFreq, pat && (drv == 3 || drv == 5));
            bool hasGuides = false; foreach (SketchShape gu in canvas.Shapes) if (gu.Use == 1) { hasGuides = true; break; }
            // The | binds tighter than &&, so reach shows with a pattern when the driver is 11 or
            // any shape has Use 1 (a guide); path and clear need a pattern and a guide.
            Vis(nGuideReach, pat && drv == 11 | hasGuides); Vis(nGuidePath, pat & hasGuides); Vis(chkGuideClear, pat & hasGuides);
            Vis(nCSeed, pat && (drv == 3 || drv == 4 || cCells.SelectedIndex == 4));

            // Trees.
            bool err = nTSp.Value > 0;
            foreach (Control c in new Control[] { cTLayout, cTWhere, nTEdge, cTShape, nTSize, nTVary,
                nTAngle, chkTTurn, nTWall, nTH0, nTH1, nTTiers, chkTSeat, cTMat, cTSoilMat }) Vis(c, err);
            // The height-by choice matters only when the top height exceeds the bottom one; soil
            // depth shows once either height is above 5 mm.
            Vis(cTHBy, err && nTH1.Value > nTH0.Value);
            Vis(nTSoil, err && Math.Max(nTH0.Value, nTH1.Value) > 0.005M);
            Vis(nTStep, err && nTTiers.Value > 1M);
            Vis(nTSeatH, err && chkTSeat.Checked); Vis(nTSeatW, err && chkTSeat.Checked);

            // Benches.
            int bm = Math.Max(0, cBMode.SelectedIndex);
            Vis(nBFrom, bm == 1); Vis(nBTo, bm == 1); Vis(nBRound, bm == 1);
            Vis(nBLevels, bm == 2); Vis(nBLen, bm == 2); Vis(nBGap, bm == 2);
            Vis(nBArc, bm == 3);
            foreach (Control c in new Control[] { nBH, nBW, cBMat }) Vis(c, bm > 0);
            // This overrides the loop above, so bench width is hidden in mode 1 and shown from
            // mode 2.
            Vis(nBW, bm >= 2);
            Vis(chkBBack, bm >= 2);
            Vis(nBBackH, bm >= 2 && chkBBack.Checked);
            // The note is empty when its mode's prerequisite (a pattern, or tree spots) is already
            // met, and the next line then hides it.
            benchNote.Text = bm == 1 && !pat ? Loc.T("Choose a pattern (6) first: its cells become the seats.")
                : bm == 2 && !pat ? Loc.T("Choose a pattern (6) first: the benches follow its flow.")
                : bm == 3 && !err ? Loc.T("Add tree spots (10) first: the seats curve around them.") : "";
            Vis(benchNote, bm > 0 && benchNote.Text.Length > 0);

            // Paving.
            int pm = Math.Max(0, cPave.SelectedIndex);
            int pd = Math.Max(0, cPaveDrv.SelectedIndex);
            foreach (Control c in new Control[] { cPaveWhere, nPvSize, nPvJoint, nPvThick,
                nPvAngle, cPaveDrv, nPvSeed, cPaveMat }) Vis(c, pm > 0);
            // LandscapeModel decides from the paving mode and driver whether attractor points
            // (radius and point rows) or a centre (X, Y) are asked for.
            bool pV = pm > 0 && LandscapeModel.PavePointed(pm, pd);
            bool pC = pm > 0 && LandscapeModel.PaveCentred(pm, pd);
            Vis(nPvAX, pC); Vis(nPvAY, pC); Vis(nPvAR, pV);
            Vis(bPavePts[0].Parent, pV);
            Vis(nPvPlanter, pV && pm == 4 && (pd == 0 || pd == 2));
            Vis(nPvFreq, pm > 0 && LandscapeModel.PaveWavy(pm, pd));
            Vis(nPvScale, pm > 0);
            Vis(chkPvInv, pm > 0);
            Vis(nPvVary, pm == 4 || pm == 3); Vis(nPvRound, pm == 1 || pm == 3 || pm == 4); Vis(nPvBar, pm == 2); Vis(nPvMin, pm == 3 || pm == 4); Vis(nPvMax, pm == 3); Vis(nPvRot0, pm == 3); Vis(nPvRot1, pm == 3);
            // The threshold label reads differently in mode 7, the lawn mode, than in mode 6.
            Vis(nPvThr, pm == 6 || pm == 7); Labels[nPvThr].Text = pm == 7 ? "The lawn wins where the value is above (%)" : "The paving stops where the value is above (%)";
            Labels[nPvRound].Text = pm == 1 ? "Rounded corners (%)" : pm == 3 ? "Paver corner rounding (%)" : "Rounded cells near the points (%)";
            Labels[nPvVary].Text = pm == 3 ? "Bend of the grid (%)" : "Break-up near the points (%)";
            Labels[nPvMin].Text = pm == 4 ? "Cell size at the points (%, 100 = touching)" : "Paver size at the points (%)";
            Labels[nPvJoint].Text = pm == 5 ? "Grass strip (m, 0 = touching)" : "Joint width (m, 0 = touching)";
            SyncPointRows();
            int rs = Math.Max(0, cRise.SelectedIndex);
            int lm = Math.Max(0, cLamp.SelectedIndex);
            foreach (Control c in new Control[] { cRiseShape, nRiseLen, nRiseH, nRiseW, nRiseRamp, nRiseGap, cRiseMat }) Vis(c, rs > 0);
            Vis(nRiseBack, rs > 0 && cRiseShape.SelectedIndex == 2);
            Labels[nRiseOff].Text = cRiseShape.SelectedIndex == 4 ? "Distance from the line to each bench (m)" : "Beside the line (m, 0 = on it)";
            // A flush light has no height of its own; a bollard goes up to 1.1 m.
            Labels[nLampH].Text = lm == 2 || lm == 10 ? "Bollard height (m, up to 1.1)" : lm == 9 ? "Light height (m, flush in the ground)" : "Light height (m)";
            // Lamp type 9 is flush, so no height box appears for it.
            Vis(nLampH, lm > 0 && lm != 9);
            Vis(nRiseOff, rs == 1 || rs == 3); Vis(nRiseEdge, rs == 2 || rs == 3);
            foreach (Control c in new Control[] { cLampWhere, nLampSp, cLampMat, cLightMat }) Vis(c, lm > 0);
            Vis(nLampOff, lm > 0 && cLampWhere.SelectedIndex != 2);
            Vis(nPvMix, pm == 5 || pm == 6 || pm == 7);
            // The second material: the star stone, the ring stone, the darker planks.
            Vis(cPaveMat2, pm == 1 || pm == 2 || pm == 6 || pm == 8);
            Labels[cPaveMat2].Text = pm == 2 ? "Ring material" : pm == 1 ? "Star material" : pm == 8 ? "Dark plank material" : "Second paver material";
            Labels[nPvMix].Text = pm == 5 ? "Lawn squares (%)" : pm == 7 ? "Bones among the circles (%)" : "Share of the second material (%)";
            Vis(cPaveJMat, pm >= 3 && pm <= 7);
            Labels[nPvSize].Text = pm == 5 ? "Slab size (m)" : pm == 8 ? "Plank length (m)" : pm == 7 ? "Paver size (m)" : pm == 2 ? "Ring spacing (m)" : "Module (m)";
            Labels[nCellWall].Text = oi == 2 ? "Void liner thickness (m, 0 = none)" : oi == 3 ? "Wall / void liner thickness (m)" : "Wall thickness (m)";
            // A chosen example stays selected only while the settings still match it.
            if (!Loading && cPatEx.SelectedIndex > 0 && ActiveControl != cPatEx)
            {
                // The materials are not part of the example.
                LandscapeParameters now = Read();
                // The example is applied to a second copy of the current settings, and the current
                // cell and void materials are copied back onto it, so a material change alone
                // never clears the example.
                LandscapeParameters ex = Read(); LandscapeModel.ApplyExample(ex, cPatEx.SelectedIndex - 1); ex.CellMaterial = now.CellMaterial; ex.VoidMaterial = now.VoidMaterial;
                // Loading is set around the reset and then restored; while it is set, this block
                // is skipped.
                if (SettingsStore.Serialize(now) != SettingsStore.Serialize(ex))
                { bool b = Loading; Loading = true; cPatEx.SelectedIndex = 0; Loading = b; }
            }
            // Each profile asks only for its own height.
            Labels[nPeak].Text = prof == LandProfile.Bowl ? "Height in the middle (m)" : prof == LandProfile.Flat ? "Thickness (m)" : "Highest point (m)";
            Pieces();
            // Cells are computed only when a pattern or the extras are on.
            if (cCells.SelectedIndex > 0 || ExtrasOn) PatternCells();
            ShowCellInfo();
        }

        // The edges of a loop as pairs of points.
        static IEnumerable<Pt2[]> Edges(List<Pt2> o)
        {
            // The modulo joins the last point back to the first, so three points give three edges,
            // the last being (p2, p0); an empty loop yields nothing.
            for (int i = 0; i < o.Count; i++) yield return new Pt2[] { o[i], o[(i + 1) % o.Count] };
        }

        // Cells across the whole area. The computation runs on a worker thread; the last ready
        // set is returned until the new one comes back.
        List<LandCell> PatternCells()
        {
            LandscapeParameters p = Read();
            double s = (double)nSmooth.Value;
            bool T = chk3D.Checked;
            // The smoothing is formatted with the invariant culture so the key doesn't change with
            // the decimal separator, and the 3D suffix keeps plan and 3D results apart.
            string key = SettingsStore.Serialize(p) + "|" + s.ToString(System.Globalization.CultureInfo.InvariantCulture) + (T ? "|3d" : "");
            // Nothing is queued when this key is already cached or already requested.
            if (key != cellKey && key != jobKey)
            {
                jobKey = key; busyJob = true;
                // The worker reads these five fields together under the same lock, so it never
                // sees a half-written request.
                lock (jobLock) { reqKey = key; reqP = p; reqPs = Pieces(); reqSm = s; req3D = T; }
                // The worker thread and its wake event are created once, on the first request. On
                // disposal the pending request is cleared, closing is set and the worker is woken
                // so it can leave its loop.
                if (jobWake == null)
                {
                    jobWake = new System.Threading.AutoResetEvent(false);
                    Disposed += (a, b) => { lock (jobLock) { reqKey = null; } closing = true; try { jobWake.Set(); } catch { } };
                    BigStack.Start(Worker);
                }
                jobWake.Set();
                ShowCellInfo();
            }
            // Until the worker delivers, callers get the previous cells, or an empty list before
            // any have arrived.
            return cellCache ?? new List<LandCell>();
        }

        // Works on the newest request only; a request that is overtaken is dropped.
        void Worker()
        {
            while (!closing)
            {
                // The two-second timeout makes the loop check closing again even when no Set
                // arrives.
                jobWake.WaitOne(2000);
                if (closing) break;
                string key; LandscapeParameters p; List<LandPiece> ps; double s; bool T;
                // Clearing reqKey under the lock means the same request isn't taken twice; a null
                // key means nothing new has arrived.
                lock (jobLock) { key = reqKey; p = reqP; ps = reqPs; s = reqSm; T = req3D; reqKey = null; }
                if (key == null) continue;
                // A run counts as stale once the dialog is closing or a request with a different
                // key has been queued.
                Func<bool> stale = () => { lock (jobLock) { return closing || (reqKey != null && reqKey != key); } };
                List<LandCell> cells; double scaled;
                List<Mesh3> ms = null; Mesh3 fm = null;
                scaled = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // If the cell computation throws, the run goes on with no cells and the error is
                // logged.
                try { cells = LandscapeModel.Cells(p, ps, 5000); scaled = LandscapeModel.LastScaledTo; }
                catch (Exception ex) { cells = new List<LandCell>(); Log.Write("landscape cells: " + ex.Message); }
                Log.Write("landscape preview: " + cells.Count + " cells in " + sw.ElapsedMilliseconds + " ms (" + ps.Count + " pieces, " + (T ? "3D" : "plan") + ")");
                if (stale()) continue;
                if (T)
                {
                    try
                    {
                        // Holes are cut into the pieces only while there are few void cells.
                        int hc = 0;
                        foreach (LandCell c in cells) if (c.Kind == 2) hc++;
                        // Holes are cut only with 400 or fewer void cells (Kind 2); with more,
                        // every piece is meshed without holes.
                        bool holes = hc <= 400;
                        ms = new List<Mesh3>();
                        for (int i = 0; i < ps.Count; i++)
                        {
                            // A newer request drops the partial meshes, and the continue below
                            // then skips delivery.
                            if (stale()) { ms = null; break; }
                            // A failed piece adds an empty mesh, so each mesh index still matches
                            // its piece.
                            try { ms.Add(LandscapeModel.PieceMesh(ps[i], s, ps[i].Sculpt != null ? 1600 : 700, holes ? LandscapeModel.HolesOf(cells, i) : null)); }
                            catch { ms.Add(new Mesh3()); }
                        }
                        // Sunken cells and dips get a floor drawn under them.
                        var floorless = new List<List<Pt2>>();
                        // Void cells sunk more than 5 mm below zero need a floor under them.
                        foreach (LandCell c in cells) if ((c.Kind == 2) && c.PitZ < -0.005) floorless.Add(c.Outer);
                        try { foreach (var dc in LandscapeModel.DipCuts(p, ps)) floorless.AddRange(dc.Key); }
                        catch { }
                        if (floorless.Count > 0 && !stale())
                        {
                            List<List<Pt2>> under = LandscapeModel.FloorLess(p, floorless);
                            // The signed areas are summed and the total made positive. That area
                            // sets the mesh step, max(0.2, √(area/1200)): 4800 m² gives 2, and 12
                            // m² gives 0.2.
                            double are = 0; foreach (List<Pt2> u in under) are += SketchModel.SignedArea(u); are = Math.Abs(are);
                            // The floor shell spans from height 0 down to -0.3; if it fails, no
                            // floor mesh is used.
                            try { fm = HeightField.Shell(under, (x, y) => 0, (x, y) => -0.3, 0.3,
                                Math.Max(0.2, Math.Sqrt(are / 1200)), 0, 2500,
                                false, 0.05); }
                            catch { fm = null; }
                        }
                        Log.Write("landscape preview meshes: " + sw.ElapsedMilliseconds + " ms, holes " + (holes ? hc : 0) + ", in the floor " + floorless.Count);
                    }
                    catch (Exception ex) { ms = null; Log.Write("landscape meshes: " + ex.Message); }
                    // If the mesh work failed or was overtaken, nothing from this run is
                    // delivered.
                    if (ms == null) continue;
                }
                // The results are applied on the UI thread; an exception from BeginInvoke itself
                // is ignored.
                try { BeginInvoke(new Action(() => {
                    try
                        {     if (jobKey != key || IsDisposed) return;    // old, or not needed anymore
                        // Cells and the busy flag are updated together, so ShowCellInfo shows
                        // counts again instead of the updating note.
                        cellCache = cells; cellKey = key; lastScaled = scaled; busyJob = false;
                        // Meshes are replaced only by 3D runs; a plan run leaves the last meshes
                        // in place.
                        if (ms != null) { meshes = ms; meshKey = key; floorMesh = fm; }
                        ShowCellInfo(); Redraw(); canvas.Invalidate();
                    }
                    catch (Exception ex) { Log.Write("landscape preview: " + ex.Message); }
                })); } catch { }
            }
        }

        // Sums up the plot: zones and islands, and from the pattern the cells, tree spots, benches, pavers and lights.
        void ShowCellInfo()
        {
            int zs = 0, isl = 0;
            foreach (LandPiece p in pieces) { if (p.Island) isl++; else zs++; }
            string s = zs + " " + Loc.T("zones") + "  ·  " + isl + " " + Loc.T("islands");
            if (cCells.SelectedIndex > 0 || ExtrasOn)
            {
                // While a job is running, the counts are replaced by the updating note.
                if (busyJob) s += "  ·  " + Loc.T("updating the pattern...");
                else if (cellCache != null)
                {
                    int cl = 0, t = 0, b = 0, pv = 0, lp = 0;
                    // Each cell is counted by the first branch it matches: Mat 0 is a cell, 4 a
                    // tree spot, 5 with no inner loop and F above 0.5 a bench, 6 to 8 a paver, and
                    // 10 a light.
                    foreach (LandCell c in cellCache)
                        if (c.Mat == 0) cl++;
                        else if (c.Mat == 4) t++;
                        else if (c.Mat == 5 && c.Inner == null && c.F > 0.5) b++;
                        else if (c.Mat >= 6 && c.Mat <= 8) pv++;
                        else if (c.Mat == 10) lp++;
                    if (cCells.SelectedIndex > 0)
                        s += "  ·  " + cl + " " + Loc.T("cells") + (lastScaled > 0 ? "  ·  " + Loc.T("module enlarged to") + " " + lastScaled.ToString("0.00") + " m " + Loc.T("to stay fast") : "");
                    if (t > 0) s += "  ·  " + t + " " + Loc.T("tree spots");
                    if (b > 0) s += "  ·  " + b + " " + Loc.T("benches");
                    if (pv > 0) s += "  ·  " + pv + " " + Loc.T("pavers");
                    if (lp > 0) s += "  ·  " + lp + " " + Loc.T("lights");
                }
            }
            Info.Text = s;
        }

        // Zones on the plan, the picked one darker and outlined in gold, each labelled with its height.
        void DrawZones(Graphics g, Func<Pt2, PointF> S)
        {
            // Islands are skipped here, so only zones get a fill and a label.
            foreach (LandPiece z in Pieces())
            {
                if (z.Island) continue;
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    foreach (List<Pt2> lp in z.Loops)
                    {
                        PointF[] pts = new PointF[lp.Count];
                        for (int i = 0; i < pts.Length; i++) pts[i] = S(lp[i]);
                        // Loops with fewer than three points are left out. All loops share one
                        // path, and a GraphicsPath fills by the alternate rule by default, so
                        // inner loops come out as holes.
                        if (pts.Length >= 3) path.AddPolygon(pts);
                    }
                    Color col = MatColorOf(z.Zone.Material, Color.FromArgb(108, 150, 80));
                    bool on = selIsland < 0 && z.Index == selZone;   // an island picked takes nothing away from the area
                    if (LandscapeModel.Untouched(z)) col = Color.FromArgb(120, 120, 126);
                    // Untouched zones are grey, with alpha 70 when picked and 28 otherwise; other
                    // zones use alpha 150 when picked and 90 otherwise.
                    using (var fill = new SolidBrush(Color.FromArgb(LandscapeModel.Untouched(z) ? (on ? 70 : 28) : on ? 150 : 90, col)))
                        g.FillPath(fill, path);
                    if (on) using (var pen = new Pen(Color.FromArgb(214, 178, 110), 2f))
                        g.DrawPath(pen, path);
                }
                // The label is placed at the centroid of the zone's first loop.
                Pt2 c0 = SketchModel.Centroid(z.Loops[0]);
                PointF cp = S(c0);
                string txt = Loc.T("Zone") + " " + (z.Index + 1) + " · " + (LandscapeModel.Untouched(z) ? Loc.T("as it is") : z.Zone.Peak.ToString("0.0") + " m");
                using (var f = new Font("Segoe UI", 8.5f))
                using (var bg = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
                {
                    SizeF s = g.MeasureString(txt, f);
                    // The text is centred on that point by its measured width and height.
                    g.DrawString(txt, f, bg, cp.X - s.Width / 2, cp.Y - s.Height / 2);
                }
            }
        }
    }
}
