/*
 * Holds the state behind a dialog that adds or edits one landscape element: the basis parameters
 * and add/edit flag, the outgoing Result, and references to the many option controls grouped under
 * section panels. Alongside them sit preview caches paired with key strings, fields for a job that
 * can run on another thread, drag state for the top-down and 3D previews, and data for a section
 * view. The computed properties read combo box indices and numeric values to decide whether point
 * picking and the outfitting block apply, and they tolerate controls that have not been created
 * yet.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>A dialog to add/edit one landscape element, with a live
    /// preview of the element as its settings change.</summary>
    public partial class LandscapeDialog : DialogBase
    {
        /// <summary>
        /// A public field with no initializer, so it stays null until some code assigns it.
        /// </summary>
        public LandscapeParameters Result;

        /// <summary>
        /// Readonly, so the basis and the add/edit flag below can be set only in a constructor and
        /// stay fixed for the dialog's lifetime.
        /// </summary>
        private readonly LandscapeParameters basis;
        private readonly bool editing;

        /// <summary>
        /// The null! initializers only silence nullable warnings: each field really is null until
        /// its control is created, which is why some properties below test for null first.
        /// </summary>
        private ComboBox cTool = null!, cProfile = null!, cMat = null!;
        private ComboBox cPatHere = null!;
        private NumericUpDown nGrid = null!, nPeak = null!, nEdge = null!, nDir = null!;
        private NumericUpDown nGap = null!, nSmooth = null!;
        // Cells — the scattered-stones mode.
        private NumericUpDown nCellSize = null!, nCellMin = null!, nCellMax = null!,
            nCellWall = null!, nCellAngle = null!, nCellGap = null!;
        private NumericUpDown nScMin = null!, nScMax = null!, nVoidMin = null!, nVoidMax = null!;
        private NumericUpDown nMix = null!, nAttX = null!, nAttY = null!, nAttR = null!,
            nDirA = null!, nFreq = null!, nCSeed = null!;
        private ComboBox cCells = null!, cCellMat = null!, cPatEx = null!, cOut = null!,
            cDriver = null!, cVoidMat = null!, cPatOn = null!, cCat = null!;
        private CheckBox chkCellsFlat = null!, chkInv = null!;
        private PillButton[] bImg = null!;
        private Label lblImg = null!;
        private ComboBox cImgFit = null!;
        private NumericUpDown nImgContrast = null!, nShapeThr = null!;

        // The cell outlines for the preview, remembered so the top-down can be
        // redrawn without re-scattering the cells.
        private System.Collections.Generic.List<LandCell>? cellCache;
        /// <summary>
        /// Each cache is stored next to a key string, so comparing a freshly built key with the
        /// stored one can show whether the cached cells or meshes can be reused.
        /// </summary>
        private string? cellKey;
        private string? meshKey;
        private System.Collections.Generic.List<Mesh3>? meshes;
        private Mesh3? floorMesh;
        private CheckBox chk3D = null!;
        private ComboBox cUse = null!;

        private int knownShapes;
        private Panel secSculpt = null!, secDrive = null!, secCellsOut = null!, secPatMat = null!, secTrees = null!, secBench = null!;
        private Label lSculpt = null!;
        private NumericUpDown nTSp = null!, nTSize = null!, nTVary = null!, nTAngle = null!, nTWall = null!, nTH0 = null!, nTH1 = null!, nTSoil = null!,
            nTTiers = null!, nTStep = null!, nTSeatH = null!, nTSeatW = null!, nTEdge = null!;
        private ComboBox cTLayout = null!, cTShape = null!, cTWhere = null!, cTHBy = null!, cTMat = null!, cTSoilMat = null!, cBMode = null!, cBMat = null!;
        private CheckBox chkTTurn = null!, chkTSeat = null!, chkBBack = null!;
        private NumericUpDown nBFrom = null!, nBTo = null!, nBLevels = null!, nBH = null!, nBW = null!, nBLen = null!, nBGap = null!, nBRound = null!, nBArc = null!, nBBackH = null!;
        private PillButton[] bSculpt = null!;
        private NumericUpDown nSH = null!, nSH2 = null!, nSR = null!;
        private ComboBox cSB = null!;
        private int lastStyle;
        private NumericUpDown nGuideReach = null!, nGuidePath = null!;
        private CheckBox chkGuideClear = null!;
        private Panel secPave = null!;
        private ComboBox cPave = null!, cPaveWhere = null!, cPaveDrv = null!, cPaveMat = null!, cPaveMat2 = null!, cPaveJMat = null!;
        private PillButton[] bPavePts = null!, bCellPts = null!;
        // Which point is being dragged, while a drag is going.
        private int dragIdx = -1;
        private NumericUpDown nPvSize = null!, nPvJoint = null!, nPvThick = null!, nPvAngle = null!, nPvVary = null!, nPvMix = null!, nPvSeed = null!,
            nPvAX = null!, nPvAY = null!, nPvAR = null!, nPvFreq = null!,
            nPvRound = null!, nPvBar = null!, nPvMin = null!, nPvMax = null!, nPvRot0 = null!, nPvRot1 = null!, nPvScale = null!, nPvThr = null!, nPvPtR = null!, nCellPtR = null!,
            nPvPlanter = null!;
        private CheckBox chkPvInv = null!;
        // Rises and lamps.
        private Panel secFurn = null!;
        private ComboBox cRise = null!, cLamp = null!, cLampWhere = null!, cRiseMat = null!, cLampMat = null!, cLightMat = null!, cRiseShape = null!;
        private NumericUpDown nRiseBack = null!, nRiseLen = null!, nRiseH = null!, nRiseW = null!,
            nRiseRamp = null!, nRiseGap = null!, nRiseOff = null!, nRiseEdge = null!,
            nLampSp = null!, nLampH = null!, nLampOff = null!;
        private ListBox list = null!;
        private Label selLabel = null!;
        private bool syncing;
        private int selZone;
        private string? piecesKey;
        private ClosingLinesEditor closeLines = null!;
        private string? jobKey;
        private double lastScaled;
        private bool busyJob;
        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then resets itself, so several
        /// Sets made before a wait wake it only once.
        /// </summary>
        private System.Threading.AutoResetEvent? jobWake;
        private string? reqKey;
        private LandscapeParameters? reqP;
        private System.Collections.Generic.List<LandPiece>? reqPs;
        private double reqSm;
        private bool req3D;
        /// <summary>
        /// volatile makes each read fetch the current value, so a write made on one thread is seen
        /// by code on another thread without a lock.
        /// </summary>
        private volatile bool closing;
        private Label? benchNote;
        private Scene3D? last3D;
        /// <summary>
        /// Starts at -1, the same no-drag value that dragIdx uses.
        /// </summary>
        private int drag3 = -1;
        private double drag3Z;
        private Pt2 drag3From;
        private double[]? drag3P0;
        private double drag3R0;
        private System.Collections.Generic.List<LandPiece>? pieces3;
        private CheckBox chkSection = null!;
        private string? secKey;
        private double secY;
        private double secX0, secX1;
        private System.Collections.Generic.List<double[]>? secRects;
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, double[]>>? secLegend;
        private Action<Graphics, Func<Pt2, PointF>>? secPrevOverlay;

        protected override bool WidePreview => true;
        protected override bool SnapshotControls => false;
        /// <summary>
        /// Index 0 of cPave counts as off. Only cPave is null-checked, and the short-circuit means
        /// cPaveDrv is read only once cPave exists. Math.Max turns a missing driver selection (-1)
        /// into 0.
        /// </summary>
        private bool PavePointsOn => cPave is not null && cPave.SelectedIndex > 0
            && LandscapeModel.PavePointed(cPave.SelectedIndex, Math.Max(0, cPaveDrv.SelectedIndex));
        private bool CellPointOn
        {
            get
            {
                // Math.Max clamps an empty selection (-1) to 0, so no selection reads the same as
                // the first entry.
                int dr = Math.Max(0, cDriver.SelectedIndex), how = Math.Max(0, cCells.SelectedIndex);
                // how must be non-zero. Then either the driver is 1, 9 or 10, or how is 13, 14 or
                // 15. For example, how 2 with driver 9 gives true, how 14 with driver 0 gives
                // true, and how 0 gives false whatever the driver.
                return how > 0 && (dr == 1 || dr == 9 || dr == 10
                    || how == 13 || how == 14 || how == 15);
            }
        }
        /// <summary>
        /// A narrower test than CellPointOn, with no clamping: -1 never equals 1, so an empty
        /// driver selection gives false. Every case that is true here is also true for CellPointOn.
        /// </summary>
        private bool CellPointsOn => cCells.SelectedIndex > 0
            && cDriver.SelectedIndex == 1;
        /// <summary>Whether the outfitting block has anything to lay — trees,
        /// benches, paving, a rise or lamps.</summary>
        private bool ExtrasOn => (nTSp is not null && nTSp.Value > 0)
            || (cBMode is not null && cBMode.SelectedIndex > 0)
            || (cPave is not null && cPave.SelectedIndex > 0)
            || (cRise is not null && cRise.SelectedIndex > 0)
            || (cLamp is not null && cLamp.SelectedIndex > 0);
    }
}
