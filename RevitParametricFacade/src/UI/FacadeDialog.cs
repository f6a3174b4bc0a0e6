/*
 * Holds the state of a facade editing dialog: the option controls, grouped into titled cards, plus
 * the fields for a free-curve drawing editor, image and motif inputs, optional display on a mass
 * surface, and a layout request handled by a worker thread. The type combo picks the facade type.
 * One extra entry, just past the end of types, is map mode, whose type comes from the map-base
 * combo instead. Cards are registered through Card, shown or hidden through Show (which records
 * each choice), and NumberCards then numbers only the visible ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        public FacadeParameters Result;
        public FacadeContext Context;
        double wallL, wallH;
        int hostCount;
        List<List<Pt2>> region;
        /// <summary>
        /// Built once per dialog from the built-in preset library, so every dialog gets its own
        /// dictionary field.
        /// </summary>
        readonly Dictionary<string, FacadeParameters> presets = PresetLibrary.Builtin();

        ComboBox cCellStyle; NumericUpDown nCellRound;
        ComboBox cPaveStyle;
        ComboBox cType, cStyle, cShape, cPattern, cOutput, cMat, cVoidMat, cMix, cMat2, cJointMat, cKinetic, cTiling, cSide, cSurface, cBrickMode;
        CheckBox chkFit, chkStagger, chkInvert, chkDense, chkFillVoids, chkBacking, chkText, chkJoint, chkBeads;
        NumericUpDown nMixShare;
        NumericUpDown nPitSp, nPitSize, nBandW, nBandA;
        NumericUpDown nCols, nRows, nCellW, nCellH, nGapX, nGapY, nMinSize, nMaxSize, nMinRot, nMaxRot, nDepth, nJitter;
        NumericUpDown nFrameW, nDiagAngle, nBarW;
        NumericUpDown nFinSp, nFinT, nFinMinD, nFinMaxD, nFinMinA, nFinMaxA;
        NumericUpDown nWaves, nPhase, nAttX, nAttY, nAttR, nFreq;
        NumericUpDown nSeed, nOffset, nVoidThr, nGlassRecess, nMassCut, nProj, nKAngle, nContact, nStrapW, nStrapGap;
        NumericUpDown nBackD, nFolds, nPush, nBWaves, nBPhase, nPlanters, nPlanterLen;
        Panel secPlace, secGrid, secShape, sec3D, secFins, secBrick, secPattern, secOut, secMap,
              secScreen, secHeight, secPatCtl, secTrees;
        ComboBox cTreeLayout, cPitShape, cTreeHBy;
        NumericUpDown nTreeEdge, nPitVary, nTreeAngle, nKerbW, nKerbH, nKerbH2, nSoilDrop,
                      nTiers, nTierStep, nSeatH, nSeatW;
        CheckBox chkTurnRnd, chkSeat;
        NumericUpDown nThickMin, nThickMax, nRaiseVary, nJointDepth;
        NumericUpDown nPatScale, nPatAngle, nPatRepeat, nPatBias, nPatContrast, nPatSteps, nPatRough, nBlend2;
        CheckBox chkThickVary;
        ComboBox cPatMirror, cPattern2, cBlend;
        ComboBox cMotif, cOutline, cBorderMotif, cMedMotif;
        NumericUpDown nMotifSize, nMotifAngle, nRound, nBorderW, nMedSize, nSlatW, nSlatGap;
        CheckBox chkOneScreen, chkContinuous, chkMirror, chkMedallion, chkSlats;

        // megaregions panel
        ComboBox cMapBase, cMapRegion, cMapFit;
        NumericUpDown nMapZoom, nMapOthers, nMapSoft;
        CheckBox chkMapBorders;
        List<string> mapRegions = new List<string>();
        protected override int PreviewHeight { get { return 260; } }
        /// <summary>
        /// The map entry sits one past the last facade type; with 10 types, index 10 means map
        /// mode.
        /// </summary>
        bool MapMode { get { return cType.SelectedIndex == types.Count; } }

        public SurfaceMap Surface
        {
            get { return surface; }
            // Setting a surface clears faceKey, shows the on-mass checkbox only when a surface
            // exists, and enables the 3D orbit only if on-mass viewing is then active. The
            // checkbox may still be null before the controls are built, so that step is skipped,
            // but the preview is always redrawn.
            set { surface = value; faceKey = null;
                if (chkOnMass != null) { chkOnMass.Visible = value != null; orbit3.Enabled = OnMass3D; }
                Redraw(); }
        }
        SurfaceMap surface;

        // free-curve panel
        Label patternHint, curveHint;
        Panel secCurve; CheckBox chkCurve; ComboBox cCurveKind;
        NumericUpDown nCurveW, nCurveF;

        // curLine names the selected drawing; nearly every control on the
        // card is about THAT drawing.
        int curLine;
        ComboBox cLine;
        CheckBox chkLineOn;
        NumericUpDown nLineX, nLineY, nLineTurn, nLineLen, nLineStart, nLineEnd;
        NumericUpDown nNodeX, nNodeY;
        bool drawingCurve, freehandDown;
        bool lineDrag, lineTurn;                // exactly one: move, or rotate
        Pt2 lineFrom; List<Pt2> lineOrig;
        bool addingNodes; PillButton bAddNodes;        // add mode: click splits
        bool syncing, dragging;   // re-entrancy guards
        float pvOx, pvOy, pvSc;   // the preview's mapping, for hit-testing
        ComboBox cImgFit;
        NumericUpDown nImgTiles, nImgContrast, nShapeThr, nImgThr;
        CheckBox chkShapeLight, chkImgExact;
        ComboBox cImgMode;
        CheckBox chkImgSwap;
        Label lblImg, lblShp, lblPic;
        PillButton[] bImg, bShp;
        PillButton bPic;
        CheckBox chkOnMass;
        string faceKey;
        List<P3[]> faceQuads;
        object polysOf;
        double polysOff;
        List<MassPoly> polys;
        int polysDrawn;
        static bool iconsQueued, iconWorker;
        string layKey, reqKey;
        FacadeLayout layShown;
        FacadeParameters reqP;
        double reqL, reqH;
        List<List<Pt2>> reqRegion;
        bool layStop, layGaveUp;
        Thread layThread;
        CheckBox chkSectionInset;
        FacadeLayout secCutOf;
        bool secCutVert;
        double secCutSpan, secCutVal;

        /// <summary>
        /// The free curve is refused for brick waves and for the four fin and louver types; every
        /// other type allows it.
        /// </summary>
        bool CurveAllowed
        {
            get
            {
                var t = CurType;
                return t != FacadeType.BrickWave
                    && t != FacadeType.VerticalFins && t != FacadeType.HorizontalLouvers
                    && t != FacadeType.SculptedFins && t != FacadeType.RibbonLouvers;
            }
        }
        /// <summary>
        /// Requires both the checkbox and an allowing type, so switching to a fin type turns the
        /// curve off without unchecking the box, and switching back restores it.
        /// </summary>
        bool CurveActive { get { return chkCurve.Checked && CurveAllowed; } }

        FacadeType CurType
        {
            get
            {
                // A combo with no selection reports -1, which is clamped to 0, the first type.
                int i = Math.Max(0, cType.SelectedIndex);
                // In map mode the base index is clamped into the list; -1 gives the first base, an
                // index past the end gives the last.
                if (i == types.Count) return mapBases[Math.Max(0, Math.Min(mapBases.Count - 1, cMapBase.SelectedIndex))];
                // Any index beyond the map entry falls back to plain panels.
                if (i >= types.Count) return FacadeType.Panels;
                return types[i];
            }
        }

        bool OnMass3D
        {
            get { return surface != null && chkOnMass != null && chkOnMass.Checked; }
        }
        /// <summary>
        /// The orbit control is offered only while drawing on the mass; otherwise the base sees
        /// null.
        /// </summary>
        protected override Orbit ViewOrbit { get { return OnMass3D ? orbit3 : null; } }
        protected override bool ZoomBar { get { return true; } }
        Panel Card(string title)
        {
            var p = Section(title);
            // Cards are kept in creation order, which is the order NumberCards numbers them in.
            cards.Add(new KeyValuePair<Panel, string>(p, title)); return p;
        }
        /// <summary>
        /// Records visibility so NumberCards can skip hidden cards.
        /// </summary>
        void Show(Panel sec, bool v) { ShowCard(sec, v); cardOn[sec] = v; }
        /// <summary>Prefixes each VISIBLE card with its place.</summary>
        void NumberCards()
        {
            int k = 0;
            foreach (var kv in cards)
            {
                // A card never passed to Show counts as visible.
                bool on; if (!cardOn.TryGetValue(kv.Key, out on)) on = true;
                var cardPanel = kv.Key as CardPanel;
                // Hidden cards, and cards without a header, do not use up a number.
                if (!on || cardPanel == null || cardPanel.Head == null) continue;
                // With three cards and the middle one hidden, the first reads "1" and the third
                // "2"; the stored title is translated on every pass.
                string t = (++k) + "   " + Loc.T(kv.Value);
                // Assign only on change — a constant write would re-run
                // the header's layout.
                if (cardPanel.Head.Text != t) cardPanel.Head.Text = t;
            }
        }
        static string[] AllShapeNames()
        {
            // The order is the built-in base names, then the library shapes, then one last entry
            // for the picture-traced motif, so that motif is always the final index.
            var names = new List<string>(BaseShapeNames);
            foreach (var n in ShapeLibrary.Names) names.Add(n);
            names.Add("Your motif (traced from a picture)");
            return names.ToArray();
        }
    }
}
