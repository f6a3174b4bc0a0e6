/*
 * Builds the landscape dialog in one constructor. It creates thirteen numbered sections of
 * controls, lays a sketch canvas over the preview's parent with a tool bar beside it, and hooks
 * the canvas, the zone list and the 3D preview to shared selection state (selIsland, selZone,
 * selKind, selIdx, the point lists and the pieces cache). Most handlers end in Changed(). Handlers
 * that write back into the shapes or parameters first check the Loading and syncing flags, so
 * values the code fills in itself are not echoed back as edits. All handlers are attached before
 * the final LoadP(basis), which fills the controls from the starting parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Draw a whole landscape: its islands and the zones the lines between them
    /// cut it into. Each shape takes a height and a material.</summary>
    public partial class LandscapeDialog : DialogBase
    {
        /// <summary>
        /// Sketch surface for the floor drawing. It is docked over the preview's parent further
        /// down, and its hooks (colours, labels, overlay, point handles, menus) are all set in this
        /// constructor.
        /// </summary>
        readonly SketchCanvas canvas = new SketchCanvas();

        /// <summary>
        /// Path of the picture that drives the pattern, set by "Load a picture...". An empty string
        /// means no picture has been chosen yet.
        /// </summary>
        string patImg = "";
        /// <summary>
        /// Path of the motif picture. The threshold handler retraces only when this is non-empty,
        /// so a new dark/light limit does nothing until a motif is loaded.
        /// </summary>
        string shpImg = "";
        string shpPts = "";
        double lastH = 1.5, lastR = 3;

        /// <summary>
        /// Each entry is {x, y, weight}. The weight is the picked-point size divided by 100, so a
        /// size of 150 % is stored as 1.5. Entries are replaced as new arrays, never edited in
        /// place.
        /// </summary>
        List<double[]> pavePts = new List<double[]>();        // paving points: {px,py,weight}
        /// <summary>
        /// Same {x, y, weight} layout as pavePts. These are added with kind 1 and edited only while
        /// selKind is 1.
        /// </summary>
        List<double[]> cellPts = new List<double[]>();        // pattern attractors: {px,py,weight}
        /// <summary>
        /// dragKind is -1 when no point is being dragged. selKind is 0 for a paving point and 1 for
        /// a pattern point. selIdx is -1 when nothing is picked and indexes into the list that
        /// selKind names.
        /// </summary>
        int dragKind = -1, selKind = -1, selIdx = -1;

        /// <summary>
        /// Turns the 3D view. It is attached to Preview below, and each change of the view triggers
        /// Redraw.
        /// </summary>
        readonly Orbit orbit = new Orbit();

        /// <summary>
        /// Position of the picked island in island order (from IslandIndex), not its index in
        /// canvas.Shapes. It is -1 when a zone or nothing is picked.
        /// </summary>
        int selIsland = -1;
        /// <summary>
        /// Rebuilt by Pieces(). The zone list's row index is used directly as an index into this
        /// list, so the two must stay in the same order.
        /// </summary>
        List<LandPiece> pieces = new List<LandPiece>();
        readonly object jobLock = new object();

        int drag3Shape = -1, drag3Node = -1;
        double smooth3 = 1;

        /// <summary>
        /// The title string also sets the mode: exactly "Edit landscape" means editing, and the
        /// accept button then reads "Update" instead of "Create". A null title falls back to
        /// "Landscape".
        /// </summary>
        public LandscapeDialog(LandscapeParameters init, List<MaterialInfo> mats, string title)
            : base(title ?? "Landscape",
                   "Draw on the floor: lines divide it into zones, closed shapes make islands · each rises to its own height with its material",
                   title == "Edit landscape" ? "Update" : "Create", mats)
        {
            // basis must not be null: the closing-lines card reads FloorLoops(basis) for both its
            // size and its backdrop.
            basis = init ?? new LandscapeParameters();
            editing = title == "Edit landscape";
            // Picking the floor closes the dialog with Yes for the caller's floor pick. OnAccept
            // runs first, so the drawing survives the pick and comes back on reopen.
            SelectBar("Select the floor", "", () =>
            {
                OnAccept();
                DialogResult = DialogResult.Yes;
                Close();
            });
            UpdateStatus();

            // ---------- 1: drawing ----------
            Panel draw = Section("1   Draw on the floor");
            // cUse and cTool are created here, but their handlers are attached further down, once
            // the tool bar and chk3D exist.
            cUse = Combo(draw, "What you draw", UseNames, true);
            cTool = Combo(draw, "Tool", ToolNames, true);
            // Snap grid from 0 to 20 m, shown with two decimals, in steps of 0.05 m.
            nGrid = Num(draw, "Snap grid (m)", 0, 20, 2, 0.05m);
            chk3D = Check(draw, "Show in 3D (drag to turn)");
            SectionToggleSetup(draw);
            // Both buttons act directly on the canvas and do not go through Changed().
            Buttons(draw, "Delete shape", () => canvas.DeleteSelected(),
                          "Zoom to all", () => canvas.ZoomExtents());
            Note(draw, Loc.T("Open lines cut the floor into zones · closed shapes are islands · Select tool: click a shape, drag its nodes, double-click an edge to add a node, double-click a node (or Delete) to remove it · right-click a shape to change what it is"), 62);

            // ---------- 2: the picked zone or island ----------
            Panel ground = Section("2   Ground shape · zones and islands");
            // A fixed 110 px list. IntegralHeight is off, so the box keeps that height instead of
            // shrinking to a whole number of rows.
            list = this.AddRow(ground, new ListBox { BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, Font = new Font("Segoe UI", 9f) }, 110, null);
            selLabel = Note(ground, "", 22);
            cProfile = Combo(ground, "Shape", LandscapeModel.ProfileNames, true);
            nPeak = Num(ground, "Highest point (m)", 0, 50, 2, 0.1m);
            nEdge = Num(ground, "Height at the edge (m)", 0, 50, 2, 0.1m);
            nDir = Num(ground, "Turn the ridge / ramp (°)", -180, 180, 0, 15);
            cMat = MaterialCombo(ground, "Material (type parameter)");
            // The same three choices, in the same order, appear in the island's right-click menu.
            // There the picked index 0–2 is written to the shape's Style.
            cPatHere = Combo(ground, "Parametric pattern here", new[] { "As set for all (below)", "Yes: the pattern on this one", "No pattern on this one" }, true);

            // ---------- 3: sculpting ----------
            secSculpt = Section("3   Sculpt · height spots and lines");
            lSculpt = Note(secSculpt, "", 46);
            nSH = Num(secSculpt, "Raise (+) or dip (−) (m)", -50, 50, 2, 0.1m);
            nSH2 = Num(secSculpt, "At the end of the line (m)", -50, 50, 2, 0.1m);
            nSR = Num(secSculpt, "Reach (m)", 0.2m, 200, 2, 0.1m);
            cSB = Combo(secSculpt, "Profile", LandscapeModel.BumpNames, true);
            // Both buttons edit the selected sculpt shape through EditSculpt. Flip negates both
            // heights, so +1.2 / 0.4 becomes −1.2 / −0.4. Swap exchanges Peak and Base, so a line
            // labelled "+1.2 → +0.4 m" becomes "+0.4 → +1.2 m".
            bSculpt = Buttons(secSculpt,
                "Flip: raise ↔ dip", () => EditSculpt(x =>
                {
                    x.Peak = 0 - x.Peak;
                    x.Base = 0 - x.Base;
                }),
                "Swap start and end", () => EditSculpt(x =>
                {
                    // A temporary is needed because Peak is overwritten before Base reads it.
                    double t = x.Peak;
                    x.Peak = x.Base;
                    x.Base = t;
                }));

            // ---------- 4: all zones ----------
            Panel all = Section("4   Ground · all zones");
            nSmooth = Num(all, "Roundness of the slopes (×)", 0.3m, 2.5m, 2, 0.05m);
            nGap = Num(all, "Path along each dividing line (m)", 0, 10, 2, 0.1m);

            // ---------- 5: paving ----------
            secPave = Section("5   Paving · designs on the ground");
            cPave = Combo(secPave, "Paving design", LandscapeModel.PaveNames, true);
            cPaveWhere = Combo(secPave, "Where", LandscapeModel.TreeWhereNames, true);
            nPvSize = Num(secPave, "Module (m)", 0.1m, 10, 2, 0.05m);
            nPvJoint = Num(secPave, "Joint width (m)", 0, 0.5m, 3, 0.002m);
            nPvThick = Num(secPave, "Paver thickness (m)", 0.01m, 0.5m, 3, 0.005m);
            nPvAngle = Num(secPave, "Turn the design (°)", -180, 180, 0, 5);
            cPaveDrv = Combo(secPave, "What changes the pavers", LandscapeModel.PaveDriverNames, true);
            nPvAX = Num(secPave, "Point across (%)", 0, 100, 0, 1);
            nPvAY = Num(secPave, "Point up (%)", 0, 100, 0, 1);
            nPvAR = Num(secPave, "Size of the main point - its reach (%)", 5, 200, 0, 5);
            // The "Add a point" button here passes kind 0 (paving), and the one in section 7
            // passes kind 1 (pattern). The two share AddPoint.
            bPavePts = Buttons(secPave,
                "Add a point", () => AddPoint(pavePts, nPvAX, nPvAY, 0),
                "Remove the last point", () =>
                {
                    // Removing from an empty list is skipped. selIdx is cleared because the
                    // removed point may have been the picked one.
                    if (pavePts.Count > 0)
                    {
                        pavePts.RemoveAt(pavePts.Count - 1);
                        selIdx = -1;
                        Changed();
                    }
                });
            nPvPtR = Num(secPave, "Size of the picked point (% of the main point)", 10, 500, 0, 5);
            // Runs only outside loading and while a paving point is picked and still in range. The
            // point keeps its x and y, and the control's percent becomes the weight, for example
            // 200 → 2.0.
            nPvPtR.ValueChanged += (o, e) =>
            {
                if (!Loading && selKind == 0 && selIdx >= 0 && selIdx < pavePts.Count)
                {
                    pavePts[selIdx] = new double[] { pavePts[selIdx][0], pavePts[selIdx][1], (double)nPvPtR.Value / 100 };
                    Changed();
                }
            };
            nPvPlanter = Num(secPave, "Planter at the points (× module)", 0.5m, 6, 2, 0.1m);
            Note(secPave, Loc.T("Every point gives the same design. Click a point to pick it, drag it to move it, drag its ring (or set its size) to make it bigger or smaller: its reach and its planter follow."), 44);
            nPvFreq = Num(secPave, "Frequency of the waves / noise (×)", 0.1m, 10, 1, 0.1m);
            nPvScale = Num(secPave, "Scale of the pattern (%)", 5, 2000, 0, 5);
            chkPvInv = Check(secPave, "Invert the pattern");
            nPvVary = Num(secPave, "Organic variation (%)", 0, 100, 0, 5);
            nPvRound = Num(secPave, "Rounded corners (%)", 0, 100, 0, 5);
            nPvBar = Num(secPave, "Ring band width (m)", 0.02m, 2, 2, 0.01m);
            nPvMin = Num(secPave, "Paver size at the points (%)", 0, 100, 0, 5);
            nPvMax = Num(secPave, "Paver size far away (%)", 0, 100, 0, 5);
            nPvRot0 = Num(secPave, "Turn far away (°)", -90, 90, 0, 1);
            nPvRot1 = Num(secPave, "Turn at the points (°)", -90, 90, 0, 1);
            nPvThr = Num(secPave, "The paving stops where the value is above (%)", 5, 95, 0, 5);
            nPvMix = Num(secPave, "Share of the second material (%)", 0, 100, 0, 5);
            nPvSeed = Num(secPave, "Variation (seed)", 0, 9999, 0, 1);
            cPaveMat = MaterialCombo(secPave, "Paver material");
            cPaveMat2 = MaterialCombo(secPave, "Second paver material");
            cPaveJMat = MaterialCombo(secPave, "Joints / grass between");
            // Index 0 is skipped. Any other design reads the whole dialog, sets the new design and
            // applies that design's defaults, then reloads only the paving controls.
            cPave.SelectedIndexChanged += (o, e) =>
            {
                if (!Loading && cPave.SelectedIndex > 0)
                {
                    LandscapeParameters p = Read();
                    p.Pave = cPave.SelectedIndex;
                    LandscapeModel.ApplyPaveDefaults(p);
                    // The previous Loading value is restored instead of false, so a change made
                    // during an outer load stays guarded. Changed() fires once after the reload,
                    // not once per control.
                    bool was = Loading;
                    Loading = true;
                    try
                    {
                        LoadPaving(p);
                    }
                    finally
                    {
                        Loading = was;
                    }
                    Changed();
                }
            };

            // ---------- 6: pattern layout ----------
            Panel layout = Section("6   Pattern · layout");
            // "Custom" sits at index 0, so example n in PatternExampleNames is at combo index n +
            // 1. The example handler subtracts 1 for that reason.
            var examples = new List<string> { "Custom" };
            examples.AddRange(LandscapeModel.PatternExampleNames);
            cPatEx = Combo(layout, "Start from an example", examples.ToArray(), true);
            cPatEx.MaxDropDownItems = 25;
            cCells = Combo(layout, "Pattern", LandscapeModel.CellNames, true);
            cPatOn = Combo(layout, "Where the pattern goes", new[] { "On the whole floor", "Only on the shapes I drew", "Only on the zones (not on the shapes)" }, true);
            chkCellsFlat = Check(layout, "Also on flat zones");
            nCellSize = Num(layout, "Module (m)", 0.3m, 30, 2, 0.1m);
            nCellAngle = Num(layout, "Pattern angle (°)", -180, 180, 0, 5);
            nCellGap = Num(layout, "Gap between cells (m)", 0, 5, 2, 0.01m);

            // ---------- 7: what drives the pattern ----------
            secDrive = Section("7   Pattern · what drives it");
            cDriver = Combo(secDrive, "Driven by", LandscapeModel.DriverNames, true);
            // Loading a picture switches the driver combo to entry 8 when it is on another entry,
            // then refreshes the picture note. A null path means nothing was chosen, and nothing
            // changes.
            bImg = Buttons(secDrive,
                "Load a picture...", () =>
                {
                    string file = AskPicture("Choose the picture", 220);
                    if (file != null)
                    {
                        patImg = file;
                        if (cDriver.SelectedIndex != 8)
                            cDriver.SelectedIndex = 8;
                        ImgInfo();
                        Changed();
                    }
                },
                "Trace a motif...", () =>
                {
                    // The motif picture only stores its path and retraces. It does not change the
                    // driver.
                    string file = AskPicture("Choose the picture of the motif", 160);
                    if (file != null)
                    {
                        shpImg = file;
                        Retrace();
                    }
                });
            lblImg = Note(secDrive, "", 44);
            cImgFit = Combo(secDrive, "Picture on the ground", new[] { "Fill the ground (cropped)", "The whole picture", "Repeat it (tiles)" }, true);
            nImgContrast = Num(secDrive, "Picture contrast (×)", 0.3m, 4, 2, 0.1m);
            nShapeThr = Num(secDrive, "Motif: dark / light limit (%)", 5, 95, 0, 5);
            // A new dark/light limit retraces the motif only when one is loaded and the change
            // does not come from loading.
            nShapeThr.ValueChanged += (o, e) =>
            {
                if (!Loading && shpImg.Length > 0)
                    Retrace();
            };
            nAttX = Num(secDrive, "Point across (%)", 0, 100, 0, 1);
            nAttY = Num(secDrive, "Point up (%)", 0, 100, 0, 1);
            nAttR = Num(secDrive, "Reach (%)", 5, 200, 0, 5);
            bCellPts = Buttons(secDrive,
                "Add a point", () => AddPoint(cellPts, nAttX, nAttY, 1),
                "Remove the last point", () =>
                {
                    if (cellPts.Count > 0)
                    {
                        cellPts.RemoveAt(cellPts.Count - 1);
                        selIdx = -1;
                        Changed();
                    }
                });
            nCellPtR = Num(secDrive, "Reach of the picked point (% of the reach)", 10, 500, 0, 5);
            // Mirrors the paving-point size handler for pattern attractors (selKind 1). The
            // percent becomes the weight, for example 50 → 0.5.
            nCellPtR.ValueChanged += (o, e) =>
            {
                if (!Loading && selKind == 1 && selIdx >= 0 && selIdx < cellPts.Count)
                {
                    cellPts[selIdx] = new double[] { cellPts[selIdx][0], cellPts[selIdx][1], (double)nCellPtR.Value / 100 };
                    Changed();
                }
            };
            nDirA = Num(secDrive, "Direction (°)", -180, 180, 0, 5);
            nFreq = Num(secDrive, "Frequency (×)", 0.1m, 20, 1, 0.1m);
            nGuideReach = Num(secDrive, "Reach from your lines and shapes (m)", 0.2m, 200, 2, 0.1m);
            nGuidePath = Num(secDrive, "Free path along your lines (m, 0 = none)", 0, 50, 2, 0.1m);
            chkGuideClear = Check(secDrive, "Leave your drawn shapes free (clearings)");
            nCSeed = Num(secDrive, "Variation (seed)", 0, 9999, 0, 1);
            chkInv = Check(secDrive, "Invert the values");
            // The card is sized to the bounding box of all floor loops. Loops spanning x 2..32 and
            // y 5..17 give 30 × 12. With no loops the minimums stay above the maximums, and a zero
            // width or height also fails the check. Both cases fall back to 20 × 20.
            closeLines = ClosingCard("Lines close the pattern along them (paths through it)", Loc.T("the floor seen from above"), () =>
            {
                double x0 = double.MaxValue, y0 = double.MaxValue;
                double x1 = double.MinValue, y1 = double.MinValue;
                foreach (List<Pt2> loop in LandscapeModel.FloorLoops(basis))
                    foreach (Pt2 q in loop)
                    {
                        x0 = Math.Min(x0, q.X);
                        x1 = Math.Max(x1, q.X);
                        y0 = Math.Min(y0, q.Y);
                        y1 = Math.Max(y1, q.Y);
                    }
                if (x1 > x0 && y1 > y0)
                    return new SizeF((float)(x1 - x0), (float)(y1 - y0));
                return new SizeF(20f, 20f);
            }, null, true);
            // Draws the floor outlines behind the closing lines. Points are shifted by FloorOrigin
            // before mapping to the pad, so outlines and lines share one origin. The fill is
            // nearly transparent (alpha 28) and the outline half-opaque (alpha 170).
            closeLines.Pad.Backdrop = (g, toPad) =>
            {
                double ox, oy;
                FloorOrigin(out ox, out oy);
                using (var pen = new Pen(Color.FromArgb(170, ClosingLinesEditor.LineGold), 1.6f))
                using (var fill = new SolidBrush(Color.FromArgb(28, 255, 255, 255)))
                {
                    foreach (List<Pt2> loop in LandscapeModel.FloorLoops(basis))
                    {
                        // Loops with fewer than 3 points cannot form a polygon, so they are
                        // skipped.
                        if (loop.Count < 3)
                            continue;
                        var pts = new PointF[loop.Count];
                        for (int i = 0; i < loop.Count; i++)
                            pts[i] = toPad(loop[i].X - ox, loop[i].Y - oy);
                        g.FillPolygon(fill, pts);
                        g.DrawPolygon(pen, pts);
                    }
                }
            };

            // ---------- 8: cells ----------
            secCellsOut = Section("8   Pattern · cells");
            cOut = Combo(secCellsOut, "Make", LandscapeModel.OutputNames, true);
            nScMin = Num(secCellsOut, "Cell size on low values (%)", 5, 100, 0, 5);
            nScMax = Num(secCellsOut, "Cell size on high values (%)", 5, 100, 0, 5);
            nCellMin = Num(secCellsOut, "Height on low values (m)", 0, 20, 2, 0.05m);
            nCellMax = Num(secCellsOut, "Height on high values (m)", 0, 20, 2, 0.05m);
            nVoidMin = Num(secCellsOut, "Void depth on low values (m)", 0, 20, 2, 0.05m);
            nVoidMax = Num(secCellsOut, "Void depth on high values (m)", 0, 20, 2, 0.05m);
            nMix = Num(secCellsOut, "Solid where the value is above (%)", 0, 100, 0, 5);
            nCellWall = Num(secCellsOut, "Wall / void liner thickness (m)", 0, 2, 2, 0.01m);

            // ---------- 9: pattern materials ----------
            secPatMat = Section("9   Pattern · materials");
            cCellMat = MaterialCombo(secPatMat, "Walls / blocks / liners material");
            cVoidMat = MaterialCombo(secPatMat, "Void floor (water, planting, gravel)");

            // ---------- 10: trees ----------
            secTrees = Section("10   Tree spots · planters");
            nTSp = Num(secTrees, "Tree spots every (m, 0 = none)", 0, 60, 1, 0.5m);
            cTLayout = Combo(secTrees, "Layout", Core.LayoutEngine.TreeLayoutNames, true);
            cTWhere = Combo(secTrees, "Where", LandscapeModel.TreeWhereNames, true);
            nTEdge = Num(secTrees, "Clear of the edges (m)", 0, 50, 1, 0.1m);
            cTShape = Combo(secTrees, "Planter shape", Core.LayoutEngine.TreePitShapeNames, true);
            nTSize = Num(secTrees, "Planter size (m)", 0.4m, 12, 1, 0.1m);
            nTVary = Num(secTrees, "Size change at random (± %)", 0, 60, 0, 5);
            nTAngle = Num(secTrees, "Turn (°)", -180, 180, 0, 5);
            chkTTurn = Check(secTrees, "Each planter turned at random");
            nTWall = Num(secTrees, "Planter wall (m)", 0.03m, 1, 2, 0.01m);
            nTH0 = Num(secTrees, "Lowest planter height (m, 0 = flush kerb)", 0, 3, 2, 0.05m);
            nTH1 = Num(secTrees, "Highest planter height (m)", 0, 3, 2, 0.05m);
            cTHBy = Combo(secTrees, "Heights follow", Core.LayoutEngine.TreeHeightByNames, true);
            nTSoil = Num(secTrees, "Soil below the planter top (m)", 0, 1, 2, 0.01m);
            nTTiers = Num(secTrees, "Stepped tiers around it", 1, 5, 0, 1);
            nTStep = Num(secTrees, "Tier step width (m)", 0.1m, 3, 2, 0.05m);
            chkTSeat = Check(secTrees, "Seat ledge all around");
            nTSeatH = Num(secTrees, "Seat height (m)", 0.2m, 1.2m, 2, 0.05m);
            nTSeatW = Num(secTrees, "Seat width (m)", 0.2m, 1.5m, 2, 0.05m);
            cTMat = MaterialCombo(secTrees, "Planter material");
            cTSoilMat = MaterialCombo(secTrees, "Planting material (soil, grass)");

            // ---------- 11: benches ----------
            secBench = Section("11   Benches · organic, following the pattern");
            cBMode = Combo(secBench, "Benches", LandscapeModel.BenchNames, true);
            nBFrom = Num(secBench, "Cells from (% of the pattern's value)", 0, 100, 0, 5);
            nBTo = Num(secBench, "Cells to (%)", 0, 100, 0, 5);
            nBRound = Num(secBench, "Softness of the seats (%)", 0, 100, 0, 5);
            nBLevels = Num(secBench, "Ribbons (lines of the flow)", 1, 6, 0, 1);
            nBLen = Num(secBench, "Bench length (m)", 0.8m, 30, 1, 0.5m);
            nBGap = Num(secBench, "Gap between benches (m)", 0.2m, 20, 1, 0.1m);
            nBArc = Num(secBench, "Arc around each tree spot (°)", 30, 330, 0, 10);
            nBH = Num(secBench, "Seat height (m)", 0.25m, 1.2m, 2, 0.05m);
            nBW = Num(secBench, "Seat width (m)", 0.25m, 2.5m, 2, 0.05m);
            chkBBack = Check(secBench, "With a backrest");
            nBBackH = Num(secBench, "Backrest height (m)", 0.4m, 2, 2, 0.05m);
            cBMat = MaterialCombo(secBench, "Bench material");
            benchNote = Note(secBench, "", 34);

            // ---------- 12: furniture ----------
            secFurn = Section("12   Furniture · benches out of the paving, lighting");
            cRise = Combo(secFurn, "Benches rising out of the paving", LandscapeModel.RiseNames, true);
            cRiseShape = Combo(secFurn, "Bench form", LandscapeModel.RiseShapeNames, true);
            nRiseLen = Num(secFurn, "Bench length (m)", 1, 40, 1, 0.5m);
            nRiseH = Num(secFurn, "Seat height (m)", 0.2m, 1.2m, 2, 0.05m);
            nRiseW = Num(secFurn, "Seat width (m)", 0.25m, 2.5m, 2, 0.05m);
            nRiseBack = Num(secFurn, "Backrest height (m)", 0.3m, 2, 2, 0.05m);
            nRiseRamp = Num(secFurn, "Rises out of the paving over (m)", 0.1m, 10, 2, 0.1m);
            nRiseGap = Num(secFurn, "Gap between benches (m)", 0.2m, 60, 1, 0.5m);
            nRiseOff = Num(secFurn, "Beside the line (m, 0 = on it)", -20, 20, 2, 0.1m);
            nRiseEdge = Num(secFurn, "In from the floor's edge (m)", 0.3m, 20, 2, 0.1m);
            cRiseMat = MaterialCombo(secFurn, "Bench material");
            cLamp = Combo(secFurn, "Lighting", LandscapeModel.LampNames, true);
            cLampWhere = Combo(secFurn, "Where the lights stand", LandscapeModel.LampWhereNames, true);
            nLampSp = Num(secFurn, "A light every (m)", 1.5m, 60, 1, 0.5m);
            nLampH = Num(secFurn, "Light height (m)", 0.4m, 15, 2, 0.1m);
            nLampOff = Num(secFurn, "Beside the line / in from the edge (m)", -20, 20, 2, 0.1m);
            cLampMat = MaterialCombo(secFurn, "Post material");
            cLightMat = MaterialCombo(secFurn, "Light material");

            // ---------- 13: Revit ----------
            Panel revit = Section("13   In Revit");
            cCat = Combo(revit, "Make in Revit as", new[] { "Generic Model (default)", "Mass (massing)" }, true);
            Note(revit, Loc.T("Generic Model: materials as type parameters, cuts the floor under pits and dips. Mass: for massing studies (no cut in the floor)."), 34);

            // Works like the paving-design handler, for pattern examples. The combo index minus 1
            // picks the example.
            cPatEx.SelectedIndexChanged += (o, e) =>
            {
                if (!Loading && cPatEx.SelectedIndex > 0)
                {
                    LandscapeParameters p = Read();
                    LandscapeModel.ApplyExample(p, cPatEx.SelectedIndex - 1);
                    int pick = cPatEx.SelectedIndex;
                    bool was = Loading;
                    Loading = true;
                    try
                    {
                        LoadPattern(p);
                        // The picked example is set again after LoadPattern, so the combo shows it
                        // whatever LoadPattern left there. Loading is still true, so this does not
                        // re-enter the handler.
                        cPatEx.SelectedIndex = pick;
                    }
                    finally
                    {
                        Loading = was;
                    }
                    Changed();
                }
            };

            // ---------- the sketch canvas over the preview ----------
            Control host = Preview.Parent;
            // The canvas fills the preview's parent and is brought to the front, so clicks land on
            // the canvas and not on Preview.
            canvas.Dock = DockStyle.Fill;
            host.Controls.Add(canvas);
            canvas.BringToFront();
            DrawBar bar = new DrawBar(canvas, new[] { SketchTool.Select, SketchTool.Polyline, SketchTool.Spline, SketchTool.Arcs, SketchTool.Freehand, SketchTool.Rectangle, SketchTool.Circle });
            // Picking a tool on the bar keeps cTool in step when the tool is in Tools, and leaves
            // 3D mode so the 2D canvas is in use. It also focuses the canvas so keys such as
            // Delete reach it.
            bar.Picked += t =>
            {
                int i = Array.IndexOf(Tools, t);
                if (i >= 0 && i < cTool.Items.Count)
                    cTool.SelectedIndex = i;
                if (chk3D != null && chk3D.Checked)
                    chk3D.Checked = false;
                canvas.Tool = t;
                canvas.Focus();
                bar.Invalidate();
            };
            host.Controls.Add(bar);
            bar.SendToBack();
            // Repaints the bar when the tool changes from the combo, so its highlight follows the
            // combo.
            cTool.SelectedIndexChanged += (o, e) => bar.Invalidate();

            // Closed ground shapes take their material colour, green when the material has none.
            // Open ground lines use a fixed tan. Every other kind of shape gets its colour from
            // UseColor.
            canvas.ColorFor = (s, k) => LandscapeModel.IsGround(s)
                ? (s.Closed ? MatColorOf(s.Material, Color.FromArgb(108, 150, 80)) : Color.FromArgb(214, 178, 110))
                : UseColor(s);
            // Labels depend on Use. Use 2 shows a triangle and the height, for example ▲ +1.25 m
            // or ▼ -0.5 m; 0 counts as a raise. Use 3 shows start → end, and Use 1 shows "Pattern
            // line". Closed shapes show a 1-based island number and height, such as "Island 1 ·
            // 1.5 m". Anything else has no label.
            canvas.LabelFor = (s, k) =>
            {
                if (s.Use == 2)
                    return (s.Peak >= 0 ? "▲ +" : "▼ ") + s.Peak.ToString("0.0#") + " m";
                if (s.Use == 3)
                    return Sign(s.Peak) + " → " + Sign(s.Base) + " m";
                if (s.Use == 1)
                    return Loc.T("Pattern line");
                if (s.Closed)
                    return Loc.T("Island") + " " + (IslandIndex(k) + 1).ToString() + " · " + s.Peak.ToString("0.0") + " m";
                return null;
            };
            canvas.PaintShape = PaintSpecial;
            // Overlay layers are drawn in this order, so zones lie at the bottom and the draggable
            // points are painted on top.
            canvas.Overlay = (g, toScreen) =>
            {
                DrawZones(g, toScreen);
                DrawPattern(g, toScreen);
                DrawCloseLines(g, toScreen);
                DrawPoints(g, toScreen);
            };
            SectionHook();

            canvas.HandleHover = pt =>
            {
                int kind, idx;
                return HitPoint(pt, out kind, out idx);
            };
            // Claims the press only when a point is hit. It records which list and index are being
            // dragged and picks that point, so the size controls show it.
            canvas.HandleDown = pt =>
            {
                int kind, idx;
                if (!HitPoint(pt, out kind, out idx))
                    return false;
                dragKind = kind;
                dragIdx = idx;
                PickPoint(kind, idx);
                canvas.Invalidate();
                return true;
            };
            canvas.HandleMove = pt => MovePoint(pt);
            // The end of a drag clears dragKind and reports one change, however many moves the
            // drag made.
            canvas.HandleUp = () =>
            {
                dragKind = -1;
                Changed();
            };
            // Any shape edit applies the defaults for new shapes. Clearing piecesKey makes the
            // next Pieces() call rebuild the zone and island split.
            canvas.ShapesChanged += () =>
            {
                NewShapeDefaults();
                piecesKey = null;
                Changed();
            };

            // Choosing what to draw also picks a fitting tool: Freehand for use 1, Rectangle for
            // uses 2 and 3, Polyline otherwise. An empty selection (-1) counts as 0. It also
            // leaves 3D mode.
            cUse.SelectedIndexChanged += (o, e) =>
            {
                if (Loading)
                    return;
                int use = Math.Max(0, cUse.SelectedIndex);
                SketchTool tool = use == 1 ? SketchTool.Freehand
                                : use == 2 || use == 3 ? SketchTool.Rectangle
                                : SketchTool.Polyline;
                int i = Array.IndexOf(Tools, tool);
                if (i >= 0)
                    cTool.SelectedIndex = i;
                if (chk3D.Checked)
                    chk3D.Checked = false;
            };

            // Sculpt controls write to the shape only when the user changes them. Values filled in
            // by SyncFields or loading are ignored.
            EventHandler sculpt = (o, e) =>
            {
                if (!syncing && !Loading)
                    ApplySculpt();
            };
            nSH.ValueChanged += sculpt;
            nSH2.ValueChanged += sculpt;
            nSR.ValueChanged += sculpt;
            cSB.SelectedIndexChanged += sculpt;

            // The right-click menu starts from the common shape items. "Use this shape as" goes on
            // top, then a profile menu for uses 2 and 3. Ground islands get height-shape and
            // pattern menus at positions 1 and 2. Each pick edits the selected shape, clears the
            // pieces cache and resyncs the fields.
            canvas.ShapeMenu += (k, at) =>
            {
                ContextMenuStrip menu = ShapeMenus.Common(canvas, k, () =>
                {
                    piecesKey = null;
                    SyncFields();
                    Changed();
                });
                if (k >= 0 && k < canvas.Shapes.Count)
                {
                    SketchShape shape = canvas.Shapes[k];
                    var useMenu = new ToolStripMenuItem(Loc.T("Use this shape as"));
                    for (int m = 0; m < UseNames.Length; m++)
                    {
                        // The loop index is copied into a local so each item's click keeps its own
                        // value. A C# for-loop variable is shared by every lambda that captures
                        // it.
                        int u = UseOfMode[m];
                        // Only the text before any "(" is shown, so a name like "Island (closed)"
                        // appears as "Island".
                        var item = new ToolStripMenuItem(Loc.T(UseNames[m].Split('(')[0].Trim())) { Checked = shape.Use == u };
                        item.Click += (o, e) =>
                        {
                            canvas.EditSelected(x => SetUse(x, u));
                            piecesKey = null;
                            SyncFields();
                            Changed();
                        };
                        useMenu.DropDownItems.Add(item);
                    }
                    menu.Items.Insert(0, useMenu);

                    if (shape.Use == 2 || shape.Use == 3)
                    {
                        var profileMenu = new ToolStripMenuItem(Loc.T("Profile"));
                        for (int b = 0; b < LandscapeModel.BumpNames.Length; b++)
                        {
                            // Copied into a local for the same capture reason. The pick is also
                            // remembered in lastStyle.
                            int style = b;
                            var item = new ToolStripMenuItem(Loc.T(LandscapeModel.BumpNames[b])) { Checked = shape.Style == b };
                            item.Click += (o, e) =>
                            {
                                canvas.EditSelected(x => x.Style = style);
                                lastStyle = style;
                                piecesKey = null;
                                SyncFields();
                                Changed();
                            };
                            profileMenu.DropDownItems.Add(item);
                        }
                        menu.Items.Insert(1, profileMenu);
                    }
                }
                if (k >= 0 && k < canvas.Shapes.Count && canvas.Shapes[k].Closed && LandscapeModel.IsGround(canvas.Shapes[k]))
                {
                    SketchShape island = canvas.Shapes[k];
                    var heightMenu = new ToolStripMenuItem(Loc.T("Height shape"));
                    for (int p = 0; p < LandscapeModel.ProfileNames.Length; p++)
                    {
                        int profile = p;
                        var item = new ToolStripMenuItem(Loc.T(LandscapeModel.ProfileNames[p])) { Checked = island.Profile == p };
                        item.Click += (o, e) =>
                        {
                            canvas.EditSelected(x => x.Profile = profile);
                            piecesKey = null;
                            SyncFields();
                            Changed();
                        };
                        heightMenu.DropDownItems.Add(item);
                    }
                    menu.Items.Insert(1, heightMenu);

                    var patternMenu = new ToolStripMenuItem(Loc.T("Parametric pattern here"));
                    string[] options = { "As set for all", "Yes: the pattern on this one", "No pattern on this one" };
                    for (int s = 0; s < options.Length; s++)
                    {
                        int choice = s;
                        // Style is clamped to 0–2 only to place the check mark, so a larger stored
                        // value shows as option 2.
                        var item = new ToolStripMenuItem(Loc.T(options[s])) { Checked = Math.Max(0, Math.Min(2, island.Style)) == s };
                        item.Click += (o, e) =>
                        {
                            canvas.EditSelected(x => x.Style = choice);
                            piecesKey = null;
                            SyncFields();
                            Changed();
                        };
                        patternMenu.DropDownItems.Add(item);
                    }
                    menu.Items.Insert(2, patternMenu);
                }
                menu.Show(canvas, at);
            };

            // A selected shape counts as an island only when it is closed ground. Any other
            // selection clears selIsland before the section fields are resynced.
            canvas.SelectionChanged += () =>
            {
                int sel = canvas.Selected;
                if (sel >= 0 && sel < canvas.Shapes.Count && canvas.Shapes[sel].Closed && LandscapeModel.IsGround(canvas.Shapes[sel]))
                    selIsland = IslandIndex(sel);
                else
                    selIsland = -1;
                SyncFields();
            };
            // A click on empty floor rebuilds the pieces and picks the first zone with a positive
            // signed distance at the clicked point. A click inside no zone changes nothing.
            canvas.EmptyClick += w =>
            {
                Pieces();
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (!pieces[i].Island && HeightField.SignedDistance(pieces[i].Loops, w.X, w.Y) > 0)
                    {
                        selZone = pieces[i].Index;
                        selIsland = -1;
                        SyncFields();
                        canvas.Invalidate();
                        return;
                    }
                }
            };
            // Ignored while the fields are being synced or when nothing is selected. An island row
            // selects its shape on the canvas, and a zone row clears the canvas selection.
            list.SelectedIndexChanged += (o, e) =>
            {
                if (syncing || list.SelectedIndex < 0)
                    return;
                Pieces();
                // A row beyond the current pieces gives null, and the click is then ignored.
                LandPiece piece = list.SelectedIndex < pieces.Count ? pieces[list.SelectedIndex] : null;
                if (piece == null)
                    return;
                if (piece.Island)
                {
                    selIsland = piece.Index;
                    canvas.Selected = ShapeOfIsland(piece.Index);
                }
                else
                {
                    selZone = piece.Index;
                    selIsland = -1;
                    canvas.Selected = -1;
                }
                SyncFields();
                canvas.Invalidate();
            };

            // Section 2 controls write back to the picked zone or island only when the user
            // changes them, not while syncing or loading.
            EventHandler fields = (o, e) =>
            {
                if (!syncing && !Loading)
                    ApplyFields();
            };
            cProfile.SelectedIndexChanged += fields;
            nPeak.ValueChanged += fields;
            nEdge.ValueChanged += fields;
            nDir.ValueChanged += fields;
            cMat.SelectedIndexChanged += fields;
            cPatHere.SelectedIndexChanged += fields;

            // ---------- 3D preview ----------
            orbit.Attach(Preview);
            orbit.Changed += () => Redraw();
            // In 3D mode, a left press that Down3D claims cancels the orbit, so the drag edits the
            // model instead of turning the view.
            Preview.MouseDown += (o, e) =>
            {
                if (e.Button == MouseButtons.Left && chk3D.Checked && Down3D(e.Location))
                    orbit.Cancel();
            };
            Preview.MouseMove += (o, e) =>
            {
                if (!chk3D.Checked)
                    return;
                // While a 3D drag is running, moves go to Move3D. Otherwise the cursor shows a
                // hand over anything Over3D reports.
                if (drag3 > 0)
                {
                    Move3D(e.Location);
                    return;
                }
                Preview.Cursor = Over3D(e.Location) ? Cursors.Hand : Cursors.Default;
            };
            Preview.MouseUp += (o, e) =>
            {
                if (drag3 > 0)
                    Up3D();
            };

            // Runs last, after every control and handler exists, so all controls can be filled
            // from the starting parameters.
            LoadP(basis);
        }
    }
}
