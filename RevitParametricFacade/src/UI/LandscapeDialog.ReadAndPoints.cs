/*
 * Collects the landscape dialog's settings into a LandscapeParameters value, keeps the floor
 * outline, the zone list and the cut surface pieces in step with the controls, and handles the
 * paving and cell points placed by hand on the drawing. Read takes a fresh snapshot of every
 * control. Pieces serializes that snapshot and compares it with piecesKey, so the surface is
 * re-cut only when something has changed. Any edit that affects the surface clears piecesKey to
 * force a re-cut. Hand points are stored as fractions of the floor's bounding box and turned into
 * metres through FloorBox. Hit testing, dragging and drawing all work from the one list that
 * Points builds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class LandscapeDialog : DialogBase
    {
        /// <summary>
        /// Builds a new parameter set on every call, so callers get a snapshot that later edits in
        /// the dialog will not change.
        /// </summary>
        LandscapeParameters Read()
        {
            // Percent spinners are divided by 100 to give fractions. Combo indexes pass through
            // Math.Max(0, …), so an empty selection (-1) reads as the first option. When a
            // material combo is on index 0, the named default material is used instead.
            var p = new LandscapeParameters
            {
                Floor = basis.Floor, FloorZ = basis.FloorZ, BaseX = basis.BaseX, BaseY = basis.BaseY,
                FloorId = basis.FloorId,
                Gap = (double)nGap.Value, Smooth = (double)nSmooth.Value, AsMass = cCat.SelectedIndex == 1,
                // The cells on the surface.
                CellMode = Math.Max(0, cCells.SelectedIndex),
                CellSize = (double)nCellSize.Value, CellMin = (double)nCellMin.Value, CellMax = (double)nCellMax.Value,
                CellWall = (double)nCellWall.Value, CellsOnFlat = chkCellsFlat.Checked,
                CellMaterial = cCellMat.SelectedIndex > 0 ? MatName(cCellMat) : "Pelvatra - Fair-faced Concrete",
                CellOutput = Math.Max(0, cOut.SelectedIndex), CellDriver = Math.Max(0, cDriver.SelectedIndex),
                CellAngle = (double)nCellAngle.Value, CellGap = (double)nCellGap.Value,
                ScaleMin = (double)nScMin.Value / 100, ScaleMax = (double)nScMax.Value / 100,
                VoidMin = (double)nVoidMin.Value, VoidMax = (double)nVoidMax.Value, MixThreshold = (double)nMix.Value / 100,
                AttX = (double)nAttX.Value / 100, AttY = (double)nAttY.Value / 100, AttR = (double)nAttR.Value / 100,
                DriverAngle = (double)nDirA.Value, Frequency = (double)nFreq.Value, CellSeed = (int)nCSeed.Value,
                CellInvert = chkInv.Checked,
                // Where the cells run, the guides, and the pictures that drive the pattern.
                PatternOn = Math.Max(0, cPatOn.SelectedIndex),
                GuideReach = (double)nGuideReach.Value, GuidePath = (double)nGuidePath.Value,
                GuideClear = chkGuideClear.Checked,
                PatternImage = patImg, ImageFit = Math.Max(0, cImgFit.SelectedIndex),
                ImageContrast = (double)nImgContrast.Value,
                ShapeImage = shpImg, ShapePts = shpPts, ShapeThreshold = (double)nShapeThr.Value / 100,
                VoidMaterial = cVoidMat.SelectedIndex > 0 ? MatName(cVoidMat) : "Pelvatra - Water",
                // The trees: a spacing, a planting, a size and a planter that can be a bench.
                TreeSpacing = (double)nTSp.Value, TreeLayout = Math.Max(0, cTLayout.SelectedIndex),
                TreeWhere = Math.Max(0, cTWhere.SelectedIndex), TreeEdge = (double)nTEdge.Value,
                TreeShape = Math.Max(0, cTShape.SelectedIndex), TreeSize = (double)nTSize.Value,
                TreeVary = (double)nTVary.Value, TreeAngle = (double)nTAngle.Value,
                TreeTurnRandom = chkTTurn.Checked, TreeWall = (double)nTWall.Value,
                TreeHMin = (double)nTH0.Value, TreeHMax = (double)nTH1.Value, TreeHeightBy = Math.Max(0, cTHBy.SelectedIndex),
                TreeSoilDrop = (double)nTSoil.Value,
                TreeTiers = (int)nTTiers.Value, TreeTierStep = (double)nTStep.Value,
                TreeSeat = chkTSeat.Checked, TreeSeatHeight = (double)nTSeatH.Value, TreeSeatWidth = (double)nTSeatW.Value,
                TreeMaterial = cTMat.SelectedIndex > 0 ? MatName(cTMat) : "Pelvatra - Fair-faced Concrete",
                SoilMaterial = cTSoilMat.SelectedIndex > 0 ? MatName(cTSoilMat) : "Pelvatra - Soil",
                // The seating itself.
                BenchMode = Math.Max(0, cBMode.SelectedIndex),
                BenchFrom = (double)nBFrom.Value, BenchTo = (double)nBTo.Value, BenchRound = (double)nBRound.Value,
                BenchLevels = (int)nBLevels.Value, BenchLength = (double)nBLen.Value, BenchGap = (double)nBGap.Value,
                BenchArc = (double)nBArc.Value, BenchHeight = (double)nBH.Value, BenchWidth = (double)nBW.Value,
                BenchBack = chkBBack.Checked, BenchBackHeight = (double)nBBackH.Value,
                BenchMaterial = cBMat.SelectedIndex > 0 ? MatName(cBMat) : "Pelvatra - Warm Timber",
                // The paving: its kind, its stones and its materials.
                Pave = Math.Max(0, cPave.SelectedIndex), PaveWhere = Math.Max(0, cPaveWhere.SelectedIndex),
                PaveDriver = Math.Max(0, cPaveDrv.SelectedIndex),
                PaveSize = (double)nPvSize.Value, PaveJoint = (double)nPvJoint.Value, PaveThickness = (double)nPvThick.Value,
                PaveAngle = (double)nPvAngle.Value, PaveVary = (double)nPvVary.Value, PaveMix = (double)nPvMix.Value,
                PaveSeed = (int)nPvSeed.Value,
                PaveAttX = (double)nPvAX.Value / 100, PaveAttY = (double)nPvAY.Value / 100, PaveAttR = (double)nPvAR.Value / 100,
                PaveFreq = (double)nPvFreq.Value, PavePlanter = (double)nPvPlanter.Value, PaveRound = (double)nPvRound.Value,
                PaveBar = (double)nPvBar.Value,
                PaveMinSize = (double)nPvMin.Value, PaveMaxSize = (double)nPvMax.Value,
                PaveRot0 = (double)nPvRot0.Value, PaveRot1 = (double)nPvRot1.Value,
                PaveScale = (double)nPvScale.Value, PaveThreshold = (double)nPvThr.Value, PaveInvert = chkPvInv.Checked,
                PaveMaterial = cPaveMat.SelectedIndex > 0 ? MatName(cPaveMat) : "Pelvatra - Limestone",
                PaveMaterial2 = cPaveMat2.SelectedIndex > 0 ? MatName(cPaveMat2) : "Pelvatra - Grey Granite",
                PaveJointMaterial = cPaveJMat.SelectedIndex > 0 ? MatName(cPaveJMat) : "Pelvatra - Grass",
                // The risers and the lamps.
                RiseMode = Math.Max(0, cRise.SelectedIndex), RiseShape = Math.Max(0, cRiseShape.SelectedIndex),
                RiseBack = (double)nRiseBack.Value,
                LampType = Math.Max(0, cLamp.SelectedIndex), LampWhere = Math.Max(0, cLampWhere.SelectedIndex),
                RiseLength = (double)nRiseLen.Value, RiseHeight = (double)nRiseH.Value, RiseWidth = (double)nRiseW.Value,
                RiseRamp = (double)nRiseRamp.Value, RiseGap = (double)nRiseGap.Value, RiseOffset = (double)nRiseOff.Value,
                RiseEdge = (double)nRiseEdge.Value,
                LampSpacing = (double)nLampSp.Value, LampHeight = (double)nLampH.Value, LampOffset = (double)nLampOff.Value,
                RiseMaterial = cRiseMat.SelectedIndex > 0 ? MatName(cRiseMat) : "Pelvatra - Fair-faced Concrete",
                LampMaterial = cLampMat.SelectedIndex > 0 ? MatName(cLampMat) : "Pelvatra - Charcoal Metal",
                LightMaterial = cLightMat.SelectedIndex > 0 ? MatName(cLightMat) : "Pelvatra - Polycarbonate",
                PavePoints = Copy(pavePts), CellPoints = Copy(cellPts)
            };
            // Shapes are cloned and zones are copied field by field, so the result and basis.Zones
            // never share a zone object and editing one leaves the other as it is.
            foreach (var s in canvas.Shapes) p.Shapes.Add(s.Clone());
            foreach (var z in basis.Zones)
                p.Zones.Add(new LandZone { Profile = z.Profile, Peak = z.Peak, Edge = z.Edge, Direction = z.Direction, Material = z.Material, Pattern = z.Pattern });
            // The closing lines are read from closeLines as they stand at this moment, after the
            // initializer has run.
            p.CloseOn = closeLines.On;
            p.CloseLines = closeLines.Lines;
            return p;
        }

        /// <summary>Hand the surface underneath to the session: the picked floor or topography may have come
        /// back after the dialog was built.</summary>
        public void SetFloor(LandscapeParameters captured)
        {
            // Only the floor-related fields are copied from captured; every other setting in the
            // dialog keeps its current value.
            basis.Floor = captured.Floor; basis.FloorZ = captured.FloorZ;
            basis.BaseX = captured.BaseX; basis.BaseY = captured.BaseY; basis.FloorId = captured.FloorId;
            // The drawing's background is replaced with the new outline before zooming, so
            // ZoomExtents fits the view to the floor that was just set.
            canvas.Background = LandscapeModel.FloorLoops(basis);
            // Clearing the cache key makes the next Pieces call re-cut the surface over the new
            // floor.
            piecesKey = null;
            UpdateStatus();
            canvas.ZoomExtents();
            Changed();
        }

        /// <summary>Say why a pick was refused, rather than saying nothing.</summary>
        public void PickRefused(string why)
        {
            // An empty or null reason falls back to a general message, so the user always sees
            // some explanation.
            SelectMissing(string.IsNullOrEmpty(why)
                ? Loc.T("This is not a floor, roof or ceiling: select the floor to shape")
                : Loc.T(why));
        }

        // --- the drawing and the zones building it together ---------------------------------

        void UpdateStatus()
        {
            // With no floor loops there is nothing to measure, so the status shows the prompt and
            // stops there.
            if (basis.Floor.Count == 0)
            {
                SelectMissing(Loc.T("Nothing selected yet: select the floor to shape"));
                return;
            }
            double area = 0;
            // Signed areas are added up before the absolute value is taken, so loops wound in
            // opposite directions offset each other. "#,0" shows whole square metres with group
            // separators.
            foreach (var loop in LandscapeModel.FloorLoops(basis)) area += SketchModel.SignedArea(loop);
            SelectStatus("✓  " + Loc.T("Floor") + "  ·  " + Math.Abs(area).ToString("#,0") + " m²", true);
        }

        /// <summary>The surface, cut into pieces. Re-cut only when something that shapes it has moved.</summary>
        List<LandPiece> Pieces()
        {
            // The serialized snapshot is the cache key: any setting that changes the serialized
            // text triggers a re-cut.
            var nowp = Read();
            string key = SettingsStore.Serialize(nowp);
            if (key != piecesKey)
            {
                // If cutting fails, the surface becomes an empty piece list and the dialog stays
                // usable.
                try { pieces = LandscapeModel.Pieces(nowp); } catch { pieces = new List<LandPiece>(); }
                // The zones from the snapshot replace basis.Zones in place, so the zone list and
                // the cut pieces describe the same surface.
                basis.Zones.Clear();
                basis.Zones.AddRange(nowp.Zones);
                // The key is computed again after the zones are copied back, so it reflects
                // basis.Zones as it now stands. A call made with no edits in between then finds a
                // match and skips the re-cut.
                piecesKey = SettingsStore.Serialize(Read());
                FillList();
            }
            return pieces;
        }

        /// <summary>
        /// Rebuilds the list with one row per piece, giving the piece's area and its profile and
        /// peak. The row matching the current pick is re-selected.
        /// </summary>
        void FillList()
        {
            // syncing is held true while the list is rebuilt, and the finally block always resets
            // it.
            syncing = true;
            try
            {
                list.BeginUpdate();
                list.Items.Clear();
                // lit stays -1 when no piece matches the current pick, which leaves the list with
                // no selection.
                int lit = -1;
                for (int i = 0; i < pieces.Count; i++)
                {
                    var p = pieces[i];
                    double area = 0;
                    foreach (var loop in p.Loops) area += SketchModel.SignedArea(loop);
                    // Piece indexes are zero-based but shown counting from one, so index 0 appears
                    // as "Zone 1".
                    string head = (p.Island ? Loc.T("Island") : Loc.T("Zone")) + " " + (p.Index + 1);
                    // Only the part of the profile name before a parenthesis is shown. For
                    // example, a name "Dome (round)" is listed as "Dome". Untouched pieces are
                    // listed as flat instead.
                    string how = LandscapeModel.Untouched(p) ? Loc.T("left as it is (flat)")
                        : Loc.T(LandscapeModel.ProfileNames[(int)p.Zone.Profile].Split('(')[0].Trim()) + "  " + p.Zone.Peak.ToString("0.0") + " m";
                    list.Items.Add(head + "  ·  " + Math.Abs(area).ToString("#,0") + " m²  ·  " + how);
                    // An island row matches only selIsland. A zone row matches selZone only while
                    // no island is picked, so at most one kind of selection can light a row.
                    if (p.Island ? (p.Index == selIsland) : (selIsland < 0 && p.Index == selZone)) lit = i;
                }
                list.EndUpdate();
                list.SelectedIndex = lit;
            }
            finally { syncing = false; }
        }

        /// <summary>The zone being edited, or, when an island is picked, no zone and the island's shape.
        /// Zones are added until the picked one exists.</summary>
        LandZone Current(out SketchShape island)
        {
            // A picked island is used only if ShapeOfIsland finds its shape. Otherwise the zone
            // path below runs.
            island = null;
            if (selIsland >= 0)
            {
                int si = ShapeOfIsland(selIsland);
                if (si >= 0) { island = canvas.Shapes[si]; return null; }
            }
            while (basis.Zones.Count <= selZone) basis.Zones.Add(new LandZone());
            // The loop grows the zone list with default zones until selZone has a slot. Math.Max
            // turns a negative selZone into the first zone.
            return basis.Zones[Math.Max(0, selZone)];
        }

        /// <summary>
        /// Copies the current zone or island into the editing controls while syncing is true, then
        /// refreshes the sculpt controls and the list.
        /// </summary>
        void SyncFields()
        {
            syncing = true;
            try
            {
                SketchShape island;
                var z = Current(out island);
                if (island != null)
                {
                    selLabel.Text = Loc.T("Island") + " " + (selIsland + 1);
                    // The island's stored profile is clamped to 0–8 and its style to 0–2, so
                    // out-of-range values still pick a valid combo entry.
                    cProfile.SelectedIndex = Math.Max(0, Math.Min(8, island.Profile));
                    // Islands keep no direction, so the direction control is shown as 0 for them.
                    Set(nPeak, island.Peak); Set(nEdge, island.Base); Set(nDir, 0);
                    // An island with no material is shown with grass selected.
                    SelectMaterial(cMat, string.IsNullOrEmpty(island.Material) ? "Pelvatra - Grass" : island.Material);
                    cPatHere.SelectedIndex = Math.Max(0, Math.Min(2, island.Style));
                }
                else
                {
                    selLabel.Text = Loc.T("Zone") + " " + (selZone + 1) + "  ·  " + Loc.T("click a zone in the drawing to pick another");
                    cProfile.SelectedIndex = (int)z.Profile;
                    Set(nPeak, z.Peak); Set(nEdge, z.Edge); Set(nDir, z.Direction);
                    SelectMaterial(cMat, z.Material);
                    cPatHere.SelectedIndex = Math.Max(0, Math.Min(2, z.Pattern));
                }
            }
            finally { syncing = false; }
            // SyncSculpt and FillList run after syncing has been reset; FillList sets and clears
            // the flag again itself.
            SyncSculpt();
            FillList();
        }

        /// <summary>
        /// Writes the editing controls back into the picked island or zone, which is the reverse of
        /// SyncFields.
        /// </summary>
        void ApplyFields()
        {
            SketchShape island;
            var z = Current(out island);
            if (island != null)
            {
                // For an island, the edge control is stored as Base, and the direction control is
                // not stored at all.
                island.Profile = Math.Max(0, cProfile.SelectedIndex);
                island.Peak = (double)nPeak.Value;
                island.Base = (double)nEdge.Value;
                island.Material = MatName(cMat);
                island.Style = Math.Max(0, cPatHere.SelectedIndex);
            }
            else if (z != null)
            {
                // A negative combo index is raised to 0 before being cast to LandProfile.
                z.Profile = (LandProfile)Math.Max(0, cProfile.SelectedIndex);
                z.Peak = (double)nPeak.Value;
                z.Edge = (double)nEdge.Value;
                z.Direction = (double)nDir.Value;
                z.Material = MatName(cMat);
                z.Pattern = Math.Max(0, cPatHere.SelectedIndex);
            }
            piecesKey = null; // the zones are part of the surface cache
            canvas.Invalidate();
            Changed();
        }

        // --- the dialog -----------------------------------------------------------------------

        protected override bool CanBuildLive() { return basis.Floor.Count > 0; }

        /// <summary>
        /// Returns true once a floor is selected. Otherwise it tells the user which button to use
        /// and returns false.
        /// </summary>
        protected override bool OnGo()
        {
            if (CanBuildLive()) return true;
            MessageBox.Show(this, Loc.T("Select the floor first (the dark button at the top)."), "Pelvatra");
            return false;
        }

        protected override void OnAccept()
        {
            // Pieces runs first so that basis.Zones holds the zones from the latest cut before
            // Read copies them into Result.
            Pieces();
            Result = Read();
        }

        /// <summary>
        /// Returns a new list in which every kept point has three values. The weight becomes 1 when
        /// it is missing or not positive. For example, {0.2, 0.4} becomes {0.2, 0.4, 1} and {0.2,
        /// 0.4, -3} becomes {0.2, 0.4, 1}. Null entries and entries with fewer than two values are
        /// dropped, and a null list gives an empty one.
        /// </summary>
        static List<double[]> Copy(List<double[]> l)
        {
            var o = new List<double[]>();
            if (l == null) return o;
            foreach (var p in l)
                if (p != null && p.Length >= 2)
                    o.Add(new[] { p[0], p[1], p.Length > 2 && p[2] > 0 ? p[2] : 1.0 });
            return o;
        }

        // --- the points the user places, on the refinement screen -----------------------------

        /// <summary>The drawing's extent, for turning a fraction into a place on the screen.</summary>
        bool FloorBox(out double x0, out double y0, out double w, out double h)
        {
            // The box starts inverted so that the first floor vertex sets both corners.
            x0 = double.MaxValue; y0 = double.MaxValue; double x1 = double.MinValue, y1 = double.MinValue;
            foreach (var loop in LandscapeModel.FloorLoops(basis))
                foreach (var p in loop)
                {
                    x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                    x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                }
            // With no floor vertices, the box becomes the unit square at the origin and false is
            // returned.
            if (x0 == double.MaxValue) { x0 = y0 = 0; w = h = 1; return false; }
            // Width and height are at least 0.1 m, so dividing by them later never uses zero.
            w = Math.Max(0.1, x1 - x0); h = Math.Max(0.1, y1 - y0);
            return true;
        }

        /// <summary>Every point made by hand, and the marker, as points in metres with their kind and index
        /// (index -1 is the marker).</summary>
        List<KeyValuePair<int[], Pt2>> Points()
        {
            // Each entry is keyed by {kind, index}, where kind 0 means paving and kind 1 means
            // cells.
            var o = new List<KeyValuePair<int[], Pt2>>();
            double x0, y0, w, h;
            // Without a floor there is nothing to place against, so no points are returned.
            if (!FloorBox(out x0, out y0, out w, out h)) return o;
            if (PavePointsOn)
            {
                // The marker is stored as percent controls and each hand point as fractions. Both
                // map to x0 + fraction × w. For example, nPvAX at 25 on a box with x0 10 and w 40
                // gives x = 20.
                o.Add(new KeyValuePair<int[], Pt2>(new[] { 0, -1 }, new Pt2(x0 + (double)nPvAX.Value / 100 * w, y0 + (double)nPvAY.Value / 100 * h)));
                for (int i = 0; i < pavePts.Count; i++) o.Add(new KeyValuePair<int[], Pt2>(new[] { 0, i }, new Pt2(x0 + pavePts[i][0] * w, y0 + pavePts[i][1] * h)));
            }
            // The cell hand points are listed only when both the cell marker and the cell points
            // are enabled.
            if (CellPointOn)
            {
                o.Add(new KeyValuePair<int[], Pt2>(new[] { 1, -1 }, new Pt2(x0 + (double)nAttX.Value / 100 * w, y0 + (double)nAttY.Value / 100 * h)));
                if (CellPointsOn)
                    for (int i = 0; i < cellPts.Count; i++) o.Add(new KeyValuePair<int[], Pt2>(new[] { 1, i }, new Pt2(x0 + cellPts[i][0] * w, y0 + cellPts[i][1] * h)));
            }
            return o;
        }

        /// <summary>How far a point's field reaches away from it, in metres (a hand point's own size too).</summary>
        void Reach(int kind, double m, out double rx, out double ry)
        {
            double w, h, ox, oy;
            FloorBox(out ox, out oy, out w, out h);
            // Paving reach is elliptical, following the box's proportions. a =
            // (AR/100)·(Scale/100)·m, so AR 20, Scale 50 and m 1 give a = 0.1, and a 40 × 20 box
            // gives rx 4 and ry 2.
            if (kind == 0) { double a = (double)nPvAR.Value / 100 * (double)nPvScale.Value / 100 * m; rx = a * w; ry = a * h; }
            else { rx = ry = Math.Max(0.5, (double)nAttR.Value / 100 * Math.Sqrt(w * w + h * h) * m); }
        }

        /// <summary>The weight a hand point carries; 1 where there is none.</summary>
        double PointScale(int kind, int idx)
        {
            // The marker index -1 and any index out of range fall back to weight 1, as does a
            // stored weight that is not positive.
            var l = kind == 0 ? pavePts : cellPts;
            return idx >= 0 && idx < l.Count && l[idx].Length > 2 && l[idx][2] > 0 ? l[idx][2] : 1;
        }

        /// <summary>Whether the rings of a kind of point are shown.</summary>
        bool RingShown(int kind)
        {
            if (kind == 0) return PavePointsOn;
            return CellPointsOn;
        }

        /// <summary>The handle under the cursor: kind 0/1 for a point of each field (index -1 the marker),
        /// and kind 10/11 for its ring.</summary>
        bool HitPoint(Point pt, out int kind, out int idx)
        {
            // No handle is found while the 3D view is on or the canvas is hidden.
            kind = -1; idx = -1;
            if (chk3D.Checked || !canvas.Visible) return false;
            // A point handle counts only within 11 px of the cursor, and the nearest one wins.
            double best = 11;
            foreach (var pr in Points())
            {
                var s = canvas.ToScreen(pr.Value);
                double d = Math.Sqrt((s.X - pt.X) * (s.X - pt.X) + (s.Y - pt.Y) * (s.Y - pt.Y));
                if (d < best) { best = d; kind = pr.Key[0]; idx = pr.Key[1]; }
            }
            // Handles take priority over rings, so a point lying on its own ring can still be
            // grabbed.
            if (kind >= 0) return true;

            // No handle here: grip a ring instead.
            var wpt = canvas.ToWorld(pt);
            var orig = canvas.ToScreen(new Pt2(0, 0));
            // Pixels per metre are measured from how far one metre along X lands on screen. The
            // floor of 1e-6 keeps the value positive.
            double perPx = Math.Max(1e-6, Math.Abs(canvas.ToScreen(new Pt2(1, 0)).X - orig.X));
            double back = 7;
            foreach (var pr in Points())
            {
                if (!RingShown(pr.Key[0])) continue;
                double rx, ry;
                // A marker's ring is measured at weight 1; a hand point's ring uses that point's
                // own weight.
                Reach(pr.Key[0], pr.Key[1] < 0 ? 1 : PointScale(pr.Key[0], pr.Key[1]), out rx, out ry);
                double nx = (wpt.X - pr.Value.X) / rx, ny = (wpt.Y - pr.Value.Y) / ry;
                // (normalised radius − 1) gives the cursor's offset from the ellipse. Multiplying
                // by the smaller radius and by perPx turns it into approximate pixels, and rings
                // within 7 px are caught.
                double d = Math.Abs(Math.Sqrt(nx * nx + ny * ny) - 1) * Math.Min(rx, ry) * perPx;
                // Ring hits are reported with kind + 10, which is how MovePoint and DrawPoints
                // tell a ring drag apart from a point drag.
                if (d < back) { back = d; kind = pr.Key[0] + 10; idx = pr.Key[1]; }
            }
            return kind >= 0;
        }

        void MovePoint(Point pt)
        {
            // dragKind is negative when nothing is being dragged, so the call does nothing.
            if (dragKind < 0) return;
            double x0, y0, w, h;
            FloorBox(out x0, out y0, out w, out h);
            var wpt = canvas.ToWorld(pt);
            // The cursor is turned into a fraction of the floor box and clamped to 0–1, so points
            // cannot be dragged off the floor.
            double fx = Math.Max(0, Math.Min(1, (wpt.X - x0) / w));
            double fy = Math.Max(0, Math.Min(1, (wpt.Y - y0) / h));
            // Loading is held true while the controls are set, and the previous value is restored
            // even if an exception is thrown.
            bool l = Loading; Loading = true;
            try
            {
                if (dragKind >= 10)
                {
                    // Each of the ring's two radii is measured along its own axis, so its size comes back as one scale.
                    int kind = dragKind - 10;
                    // The ring's centre comes from Points, so the drag is measured from the point
                    // the ring belongs to.
                    var c = PointAt(kind, dragIdx);
                    double rx, ry;
                    Reach(kind, 1, out rx, out ry);
                    double dx = (wpt.X - c.X) / Math.Max(1e-6, rx), dy = (wpt.Y - c.Y) / Math.Max(1e-6, ry);
                    // f is the cursor's distance from the centre measured in weight-1 radii, so
                    // the cursor directly sets the new scale.
                    double f = Math.Sqrt(dx * dx + dy * dy);
                    // The marker's radius control is multiplied by f. For example, nAttR at 10
                    // with the cursor at 1.5 radii becomes 15.
                    if (dragIdx < 0) { if (kind == 0) Set(nPvAR, (double)nPvAR.Value * f); else Set(nAttR, (double)nAttR.Value * f); }
                    else
                    {
                        // A hand point's weight is clamped to 0.1–5, stored as the point's third
                        // value, and shown in the weight control as a percent.
                        double s = Math.Max(0.1, Math.Min(5, f));
                        var l2 = kind == 0 ? pavePts : cellPts;
                        if (dragIdx < l2.Count) l2[dragIdx] = new[] { l2[dragIdx][0], l2[dragIdx][1], s };
                        Set(kind == 0 ? nPvPtR : nCellPtR, s * 100);
                    }
                }
                else if (dragKind == 0) { if (dragIdx < 0) { Set(nPvAX, fx * 100); Set(nPvAY, fy * 100); } else if (dragIdx < pavePts.Count) pavePts[dragIdx] = new[] { fx, fy, PointScale(0, dragIdx) }; }
                else { if (dragIdx < 0) { Set(nAttX, fx * 100); Set(nAttY, fy * 100); } else if (dragIdx < cellPts.Count) cellPts[dragIdx] = new[] { fx, fy, PointScale(1, dragIdx) }; }
            }
            finally { Loading = l; }
            // The cell pattern and the drawing are refreshed after Loading has been restored.
            PatternCells();
            canvas.Invalidate();
        }

        /// <summary>Where a handle sits, in metres, so a ring is dragged from the point it belongs to.</summary>
        Pt2 PointAt(int kind, int idx)
        {
            foreach (var pr in Points())
                if (pr.Key[0] == kind && pr.Key[1] == idx) return pr.Value;
            // The origin is returned when no point matches the given kind and index.
            return new Pt2(0, 0);
        }

        /// <summary>Give a hand point its own weight, in the row of controls under the drawing, and keep those
        /// controls current: they stay hidden while nothing is picked.</summary>
        void PickPoint(int kind, int idx)
        {
            // Taking kind modulo 10 turns ring kinds 10 and 11 into field kinds 0 and 1.
            selKind = kind % 10;
            selIdx = idx;
            bool l = Loading;
            Loading = true;
            // The marker (index -1) has no weight of its own, so the weight control is left as it
            // is for it.
            try { if (selIdx >= 0) Set(selKind == 0 ? nPvPtR : nCellPtR, PointScale(selKind, selIdx) * 100); }
            finally { Loading = l; }
            SyncPointRows();
        }

        void SyncPointRows()
        {
            // Each weight control is visible only while its field's points are shown and the
            // picked index refers to a point that exists in that list.
            Vis(nPvPtR, PavePointsOn && selKind == 0 && selIdx >= 0 && selIdx < pavePts.Count);
            Vis(nCellPtR, CellPointsOn && selKind == 1 && selIdx >= 0 && selIdx < cellPts.Count);
        }

        void AddPoint(List<double[]> list, NumericUpDown ax, NumericUpDown ay, int kind)
        {
            // Start near the last point, or the marker, but stepped away, so a new point lands where it can be seen.
            double bx = list.Count > 0 ? list[list.Count - 1][0] : (double)ax.Value / 100;
            double by = list.Count > 0 ? list[list.Count - 1][1] : (double)ay.Value / 100;
            // A coordinate below 0.5 steps up by 0.3 (0.2 for y), with a cap at 0.92. Otherwise it
            // steps down, with a floor at 0.08. For example, a last point at (0.7, 0.3) places the
            // new one at (0.4, 0.5).
            bx = bx < 0.5 ? Math.Min(0.92, bx + 0.3) : Math.Max(0.08, bx - 0.3);
            by = by < 0.5 ? Math.Min(0.92, by + 0.2) : Math.Max(0.08, by - 0.2);
            // A list is limited to 12 points, and further calls add nothing.
            if (list.Count >= 12) return;
            list.Add(new[] { bx, by, 1.0 });
            // The new point is picked straight away, so its weight control appears.
            PickPoint(kind, list.Count - 1);
            Changed();
        }

        /// <summary>The ringed points, drawn on top of the pattern and the field they belong to.</summary>
        void DrawPoints(Graphics g, Func<Pt2, PointF> S)
        {
            foreach (var pr in Points())
            {
                var p = S(pr.Value);
                int kind = pr.Key[0];
                bool marker = pr.Key[1] < 0;
                // A point is drawn highlighted while it or its ring is being dragged, or while it
                // is picked.
                bool hot = (kind == dragKind || kind + 10 == dragKind) && pr.Key[1] == dragIdx;
                bool picked = kind == selKind && pr.Key[1] == selIdx;
                // Paving points are drawn in a sand colour and cell points in green, for both the
                // ring and the rim.
                var col = kind == 0 ? Color.FromArgb(214, 178, 110) : Color.FromArgb(120, 190, 110);
                if (RingShown(kind))
                {
                    // Its reach, drawn where the field runs out.
                    double rx, ry;
                    // The ring uses the same reach as ring hit testing, so the drawn ring and the
                    // grip zone match.
                    Reach(kind, marker ? 1 : PointScale(kind, pr.Key[1]), out rx, out ry);
                    var r0 = S(new Pt2(pr.Value.X - rx, pr.Value.Y - ry));
                    var r1 = S(new Pt2(pr.Value.X + rx, pr.Value.Y + ry));
                    float dx = Math.Min(r0.X, r1.X), dy = Math.Min(r0.Y, r1.Y);
                    float ew = Math.Abs(r1.X - r0.X), eh = Math.Abs(r1.Y - r0.Y);
                    // A ring smaller than a few pixels, or far bigger than the screen, is not drawn.
                    if (ew > 4 && eh > 4 && ew < 40000 && eh < 40000)
                        using (var ring = new Pen(Color.FromArgb(hot || picked ? 230 : 140, col), hot || picked ? 2f : 1.3f)
                            { DashStyle = DashStyle.Dash })
                            g.DrawEllipse(ring, dx, dy, ew, eh);
                }
                // Each handle is drawn in layers: a translucent shadow 3 px larger, a near-white
                // dot, and a rim in the field's colour. Highlighted handles have a 9 px radius
                // instead of 7.
                float r = hot || picked ? 9f : 7f;
                using (var shadow = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
                    g.FillEllipse(shadow, p.X - r - 3, p.Y - r - 3, 2 * r + 6, 2 * r + 6);
                using (var dot = new SolidBrush(Color.FromArgb(235, 250, 250, 250)))
                    g.FillEllipse(dot, p.X - r, p.Y - r, 2 * r, 2 * r);
                using (var rim = new Pen(col, 2.6f))
                    g.DrawEllipse(rim, p.X - r, p.Y - r, 2 * r, 2 * r);
                // Only markers get a solid core dot, which tells them apart from hand points.
                if (marker)
                    using (var core = new SolidBrush(col))
                        g.FillEllipse(core, p.X - 3, p.Y - 3, 6, 6);
            }
        }

        /// <summary>The drawing's own lowest corner; the origin when there is no floor.</summary>
        void FloorOrigin(out double x0, out double y0)
        {
            // This matches FloorBox's minimum corner, except that with no floor the result is the
            // origin and no flag is returned.
            x0 = double.MaxValue; y0 = double.MaxValue;
            foreach (var loop in LandscapeModel.FloorLoops(basis))
                foreach (var p in loop) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); }
            if (x0 == double.MaxValue) { x0 = 0; y0 = 0; }
        }
    }
}
