/*
 * Moves a FacadeParameters object into the dialog's controls and back again. LoadP pushes every
 * parameter into combo boxes, check boxes and numeric fields while the Loading and syncing flags
 * are raised, then refreshes styles and calls Changed once at the end. Read builds a new
 * FacadeParameters from the current control state, turning percentage fields back into fractions
 * and choosing between duplicate controls by facade type. OnAccept stores what Read returns in
 * Result. Several values are shown in two controls at once, so LoadP and Read must agree on which
 * control feeds which field.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        /// <summary>
        /// Fills the dialog from p; most combo indexes are clamped into range, so out-of-range enum
        /// or int values select an end item instead of throwing.
        /// </summary>
        private void LoadP(FacadeParameters p)
        {
            // The previous Loading value is kept so that a call made while an outer load is
            // running restores true rather than forcing false.
            bool wasLoading = Loading;
            Loading = true;             // setting the values must not fire a preview
            // syncing is raised for the same span as Loading and is cleared again in the finally
            // block.
            syncing = true;
            try
            {
                // IndexOf gives -1 when p.Type is not in types; the else branch then falls back to
                // the first entry.
                int i = types.IndexOf(p.Type);
                // A world-map pattern whose type is one of the map bases is shown as the single
                // map entry in cType plus a base chosen in cMapBase. For example, with five
                // regular types the map entry sits at index 5.
                if (p.Pattern == PatternType.WorldMap && mapBases.Contains(p.Type))
                {
                    // cType must hold an entry at index types.Count, or this assignment throws.
                    cType.SelectedIndex = types.Count;   // the map family
                    cMapBase.SelectedIndex = mapBases.IndexOf(p.Type);
                }
                else cType.SelectedIndex = i >= 0 ? i : 0;

                // A null region is read as "World"; a region name not in mapRegions gives -1 and
                // selects the first entry.
                int r = mapRegions.IndexOf(p.MapRegion ?? "World");
                cMapRegion.SelectedIndex = r >= 0 ? r : 0;
                // Index 1 means fill, matching Read, which sets MapFill only when
                // cMapFit.SelectedIndex is 1.
                cMapFit.SelectedIndex = p.MapFill ? 1 : 0;
                // Fractions are shown as percentages: a zoom of 0.75 appears as 75, and Read
                // divides by 100 to get 0.75 back.
                Set(nMapZoom, p.MapZoom * 100);
                Set(nMapOthers, p.MapOthers * 100);
                Set(nMapSoft, p.MapSoft);
                chkMapBorders.Checked = p.MapBorders;
                // Only the upper end is clamped here: a shape value past the list selects the last
                // item.
                cShape.SelectedIndex = Math.Min((int)p.Shape, cShape.Items.Count - 1);
                cPattern.SelectedIndex = Math.Min((int)p.Pattern, cPattern.Items.Count - 1);
                // Null image paths and point strings are stored as empty strings, and Read hands
                // these strings back unchanged.
                patImg = p.PatternImage ?? "";
                shpImg = p.ShapeImage ?? "";
                shpPts = p.ShapePts ?? "";
                // The fit index is forced into 0..2, so 5 becomes 2 and -1 becomes 0.
                cImgFit.SelectedIndex = Math.Max(0, Math.Min(2, p.ImageFit));
                Set(nImgTiles, p.ImageTiles);
                Set(nImgContrast, p.ImageContrast);
                chkImgExact.Checked = p.ImageExact;
                Set(nImgThr, p.ImageThreshold * 100);
                // Repeat wins over Exact: Repeat gives index 0, otherwise Exact gives 1, otherwise
                // 2. Read maps 0 back to ImageRepeat and 1 to ImageExact, so a p with both flags
                // true comes back with ImageExact false.
                cImgMode.SelectedIndex = p.ImageRepeat ? 0 : p.ImageExact ? 1 : 2;
                chkImgSwap.Checked = p.ImageSwap;
                Set(nShapeThr, p.ShapeThreshold * 100);
                chkShapeLight.Checked = p.ShapeLight;
                // Called after patImg and shpImg are assigned, so the info it shows reflects the
                // loaded images.
                ShowImageInfo();
                cOutput.SelectedIndex = Math.Max(0, Math.Min(2, (int)p.Output));
                chkFit.Checked = p.FitToWall;
                chkStagger.Checked = p.Stagger;
                chkInvert.Checked = p.Invert;
                chkDense.Checked = p.DensityByField;
                Set(nCols, p.Columns);
                Set(nRows, p.Rows);
                Set(nCellW, p.CellWidth);
                Set(nCellH, p.CellHeight);
                Set(nGapX, p.GapX);
                Set(nGapY, p.GapY);
                Set(nMinSize, p.MinSize * 100);
                Set(nMaxSize, p.MaxSize * 100);
                Set(nMinRot, p.MinRotation);
                Set(nMaxRot, p.MaxRotation);
                Set(nDepth, p.PanelDepth);
                cCellStyle.SelectedIndex = Math.Max(0, Math.Min(cCellStyle.Items.Count - 1, p.CellStyle));
                Set(nCellRound, p.Roundness * 100);
                // The pave style is found by value in PaveOffered; a value not offered gives -1,
                // which Math.Max turns into the first entry.
                cPaveStyle.SelectedIndex = Math.Max(0, Array.IndexOf(Core.LayoutEngine.PaveOffered, p.PaveStyle));
                Set(nJitter, p.Jitter * 100);
                Set(nFrameW, p.FrameWidth);
                Set(nDiagAngle, p.DiagridAngle);
                Set(nBarW, p.BarWidth);
                Set(nFinSp, p.FinSpacing);
                Set(nFinT, p.FinThickness);
                Set(nFinMinD, p.FinMinDepth);
                Set(nFinMaxD, p.FinMaxDepth);
                Set(nFinMinA, p.FinMinAngle);
                Set(nFinMaxA, p.FinMaxAngle);
                Set(nWaves, p.Waves);
                Set(nPhase, p.PhaseStep);
                cSurface.SelectedIndex = Math.Max(0, Math.Min((int)p.Surface, cSurface.Items.Count - 1));
                Set(nAttX, p.AttractorX * 100);
                Set(nAttY, p.AttractorY * 100);
                Set(nAttR, p.AttractorRadius * 100);
                Set(nFreq, p.Frequency);
                Set(nSeed, p.Seed);
                Set(nOffset, p.Offset);
                cSide.SelectedIndex = Math.Max(0, Math.Min(2, p.Side));
                Set(nVoidThr, p.VoidThreshold * 100);
                cKinetic.SelectedIndex = Math.Min((int)p.Kinetic, cKinetic.Items.Count - 1);
                cTiling.SelectedIndex = Math.Min((int)p.Tiling, cTiling.Items.Count - 1);
                Set(nProj, p.Projection);
                Set(nKAngle, p.KineticAngle);
                chkBeads.Checked = p.Beads;
                Set(nContact, p.ContactAngle);
                Set(nStrapW, p.StrapWidth);
                Set(nStrapGap, p.StrapGap);
                chkBacking.Checked = p.Backing;
                Set(nBackD, p.BackingDepth);
                Set(nFolds, p.DrapeFolds);
                cBrickMode.SelectedIndex = Math.Max(0, Math.Min(cBrickMode.Items.Count - 1, p.BrickWaveMode));
                // Projection, Waves and PhaseStep are loaded into both the general and the
                // BrickWave controls. Read takes the BrickWave copies (nPush, nBWaves, nBPhase)
                // only when the current type is BrickWave.
                Set(nPush, p.Projection);
                Set(nBWaves, p.Waves);
                Set(nBPhase, p.PhaseStep);
                Set(nPlanters, p.PlanterRatio * 100);
                Set(nPlanterLen, p.PlanterLength);
                chkFillVoids.Checked = p.GlassInVoids;
                Set(nGlassRecess, p.GlassRecess);
                Set(nMassCut, p.MassCutDepth);
                chkText.Checked = p.AvoidText;
                cMotif.SelectedIndex = Math.Max(0, Math.Min(cMotif.Items.Count - 1, (int)p.Motif));
                cOutline.SelectedIndex = Math.Max(0, Math.Min(cOutline.Items.Count - 1, (int)p.Outline));
                Set(nMotifSize, p.MotifSize);
                Set(nMotifAngle, p.MotifAngle);
                Set(nRound, p.CornerRound);
                chkOneScreen.Checked = p.OneScreen;
                chkContinuous.Checked = p.Continuous;
                chkMirror.Checked = p.Mirror;
                Set(nBorderW, p.BorderWidth);
                cBorderMotif.SelectedIndex = Math.Max(0, Math.Min(cBorderMotif.Items.Count - 1, (int)p.BorderMotif));
                chkMedallion.Checked = p.Medallion;
                cMedMotif.SelectedIndex = Math.Max(0, Math.Min(cMedMotif.Items.Count - 1, (int)p.MedallionMotif));
                Set(nMedSize, p.MedallionSize * 100);
                // A slat width at or below 0.03 counts as off. The field then shows 0.30, so
                // re-ticking the box starts from a usable width, while Read writes 0 whenever the
                // box is unticked. Example: 0.02 leaves the box clear and the field at 0.30.
                chkSlats.Checked = p.SlatWidth > 0.03;
                Set(nSlatW, p.SlatWidth > 0.03 ? p.SlatWidth : 0.30);
                Set(nSlatGap, p.SlatGap);
                SelectMaterial(cMat, p.Material);
                cMix.SelectedIndex = Math.Max(0, Math.Min(3, p.MixMode));
                Set(nMixShare, p.MixShare * 100);
                SelectMaterial(cMat2, p.Material2);
                chkJoint.Checked = p.JointFill;
                SelectMaterial(cJointMat, p.JointMaterial);
                Set(nPitSp, p.TreePitSpacing);
                Set(nPitSize, p.TreePitSize);
                cTreeLayout.SelectedIndex = Math.Max(0, Math.Min(cTreeLayout.Items.Count - 1, p.TreeLayout));
                Set(nTreeEdge, p.TreeEdge);
                cPitShape.SelectedIndex = Math.Max(0, Math.Min(cPitShape.Items.Count - 1, p.TreePitShape));
                Set(nPitVary, p.TreePitVary);
                Set(nTreeAngle, p.TreeAngle);
                chkTurnRnd.Checked = p.TreeTurnRandom;
                Set(nKerbW, p.TreeKerbWidth);
                Set(nKerbH, p.TreeKerbHeight);
                // The upper kerb height is never shown below the lower one: height 0.3 with max
                // 0.2 shows 0.3.
                Set(nKerbH2, Math.Max(p.TreeKerbHeight, p.TreeKerbHeightMax));
                Set(nSoilDrop, p.TreeSoilDrop);
                cTreeHBy.SelectedIndex = Math.Max(0, Math.Min(cTreeHBy.Items.Count - 1, p.TreeHeightBy));
                Set(nTiers, p.TreeTiers);
                Set(nTierStep, p.TreeTierStep);
                chkSeat.Checked = p.TreeSeat;
                Set(nSeatH, p.TreeSeatHeight);
                Set(nSeatW, p.TreeSeatWidth);
                Set(nBandW, p.BandWidth * 100);
                Set(nBandA, p.BandAngle);
                chkCurve.Checked = p.CurveOn;
                // The closing lines are rebuilt from p.Lines when it has entries. Otherwise a
                // single line is built from the Curve* fields, with Kind clamped to 0..4 and null
                // points stored as an empty string.
                lines.Clear();
                if (p.Lines != null && p.Lines.Count > 0) lines.AddRange(ClosingLines.Copy(p.Lines));
                else lines.Add(new ClosingLine { Kind = Math.Max(0, Math.Min(4, p.CurveKind)),
                    Pts = p.CurvePts ?? "", Width = p.CurveWidth, Floor = p.CurveFloor });
                // The first line becomes current and no drawing is in progress before ShowLine
                // displays it.
                curLine = 0;
                drawingCurve = false;
                ShowLine();
                // An empty glass material falls back to "Pelvatra - Glass", the same name Read
                // returns when cVoidMat has index 0 selected.
                SelectMaterial(cVoidMat, string.IsNullOrEmpty(p.GlassMaterial) ? "Pelvatra - Glass" : p.GlassMaterial);
                Set(nPatScale, p.PatScale * 100);
                Set(nPatAngle, p.PatAngle);
                Set(nPatRepeat, p.PatRepeat);
                cPatMirror.SelectedIndex = Math.Max(0, Math.Min(4, p.PatMirror));
                Set(nPatBias, p.PatBias * 100);
                Set(nPatContrast, p.PatContrast * 100);
                Set(nPatSteps, p.PatSteps);
                Set(nPatRough, p.PatRough * 100);
                // Pattern2 is stored one below the combo index, so -1 (none) selects item 0; Read
                // subtracts 1 again.
                cPattern2.SelectedIndex = Math.Max(0, Math.Min(cPattern2.Items.Count - 1, p.Pattern2 + 1));
                cBlend.SelectedIndex = Math.Max(0, Math.Min(5, p.Blend));
                Set(nBlend2, p.Blend2 * 100);
                chkThickVary.Checked = p.ThickVary;
                Set(nThickMin, p.ThickMin);
                Set(nThickMax, p.ThickMax);
                Set(nRaiseVary, p.RaiseVary);
                Set(nJointDepth, p.JointDepth);
            }
            finally
            {
                // The finally block restores both flags even if a setter throws partway, so the
                // dialog is not left stuck in loading state.
                syncing = false;
                Loading = wasLoading;
            }
            // These run after Loading is restored, so the single Changed call is not held back by
            // this load. It still runs with Loading true when LoadP was called from inside another
            // load.
            FillStyles(true);
            Changed();
        }

        /// <summary>
        /// Builds a fresh FacadeParameters from the controls. Combo indexes pass through
        /// Math.Max(0, ...), so no selection (-1) reads as the first item. Percentage fields are
        /// divided by 100. Pattern is WorldMap in map mode, FullPicture for a Picture type whose
        /// image mode is not 0, and the cPattern choice otherwise. BrickWaveMode is forced to 5 in
        /// map mode for BrickWave. TreePitSpacing is 0 unless the context is Floor. ReplaceExisting
        /// is always true. Unselected second and joint material combos fall back to fixed material
        /// names, and the Curve* fields are copied from FirstDrawn.
        /// </summary>
        private FacadeParameters Read()
        {
            // CurType is read once, so every type-dependent choice below uses the same value.
            FacadeType t = CurType;
            // bw chooses the BrickWave-specific controls for Waves, PhaseStep and Projection, and
            // decides whether map mode forces BrickWaveMode to 5.
            bool bw = t == FacadeType.BrickWave;
            return new FacadeParameters
            {
                Type = t,
                Shape = (ShapeType)Math.Max(0, cShape.SelectedIndex),
                Pattern = MapMode ? PatternType.WorldMap
                    : (t == FacadeType.Picture && ImgMode() > 0) ? PatternType.FullPicture
                    : (PatternType)Math.Max(0, cPattern.SelectedIndex),
                MapRegion = cMapRegion.SelectedIndex >= 0 ? mapRegions[cMapRegion.SelectedIndex] : "World",
                MapFill = cMapFit.SelectedIndex == 1,
                PatternImage = patImg,
                ImageFit = Math.Max(0, cImgFit.SelectedIndex),
                ImageTiles = (double)nImgTiles.Value,
                ImageContrast = (double)nImgContrast.Value,
                ImageExact = t == FacadeType.Picture && ImgMode() == 1,   // "Exact" mode
                ImageRepeat = t == FacadeType.Picture && ImgMode() == 0,  // "Tiled" mode
                ImageSwap = chkImgSwap.Checked,
                ImageThreshold = (double)nImgThr.Value / 100.0,
                ShapeImage = shpImg,
                ShapePts = shpPts,
                ShapeThreshold = (double)nShapeThr.Value / 100.0,
                ShapeLight = chkShapeLight.Checked,
                MapZoom = (double)nMapZoom.Value / 100.0,
                MapOthers = (double)nMapOthers.Value / 100.0,
                MapSoft = (double)nMapSoft.Value,
                MapBorders = chkMapBorders.Checked,
                Output = (OutputMode)Math.Max(0, cOutput.SelectedIndex),
                FitToWall = chkFit.Checked,
                Stagger = chkStagger.Checked,
                Invert = chkInvert.Checked,
                DensityByField = chkDense.Checked,
                ReplaceExisting = true,
                Columns = (int)nCols.Value, Rows = (int)nRows.Value,
                CellWidth = (double)nCellW.Value, CellHeight = (double)nCellH.Value,
                GapX = (double)nGapX.Value, GapY = (double)nGapY.Value,
                MinSize = (double)nMinSize.Value / 100.0, MaxSize = (double)nMaxSize.Value / 100.0,
                MinRotation = (double)nMinRot.Value, MaxRotation = (double)nMaxRot.Value,
                PanelDepth = (double)nDepth.Value,
                CellStyle = Math.Max(0, cCellStyle.SelectedIndex),
                Roundness = (double)nCellRound.Value / 100.0,
                PaveStyle = Core.LayoutEngine.PaveOffered[Math.Max(0, Math.Min(Core.LayoutEngine.PaveOffered.Length - 1, cPaveStyle.SelectedIndex))],
                Jitter = (double)nJitter.Value / 100.0,
                FrameWidth = (double)nFrameW.Value,
                DiagridAngle = (double)nDiagAngle.Value,
                BarWidth = (double)nBarW.Value,
                FinSpacing = (double)nFinSp.Value,
                FinThickness = (double)nFinT.Value,
                FinMinDepth = (double)nFinMinD.Value,
                FinMaxDepth = (double)nFinMaxD.Value,
                FinMinAngle = (double)nFinMinA.Value,
                FinMaxAngle = (double)nFinMaxA.Value,
                Waves = bw ? (double)nBWaves.Value : (double)nWaves.Value,
                PhaseStep = bw ? (double)nBPhase.Value : (double)nPhase.Value,
                Surface = (KineticSurface)Math.Max(0, cSurface.SelectedIndex),
                AttractorX = (double)nAttX.Value / 100.0,
                AttractorY = (double)nAttY.Value / 100.0,
                AttractorRadius = (double)nAttR.Value / 100.0,
                Frequency = (double)nFreq.Value,
                Seed = (int)nSeed.Value,
                Offset = (double)nOffset.Value,
                VoidThreshold = (double)nVoidThr.Value / 100.0,
                Material = DialogBase.MatName(cMat),
                GlassInVoids = chkFillVoids.Checked,
                GlassRecess = (double)nGlassRecess.Value,
                MassCutDepth = nMassCut == null ? 1.0 : (double)nMassCut.Value,
                GlassMaterial = cVoidMat.SelectedIndex > 0
                    ? ((MaterialInfo)cVoidMat.SelectedItem).Name : "Pelvatra - Glass",
                Kinetic = (KineticType)Math.Max(0, cKinetic.SelectedIndex),
                Tiling = (IslamicTiling)Math.Max(0, cTiling.SelectedIndex),
                Projection = bw ? (double)nPush.Value : (double)nProj.Value,
                KineticAngle = (double)nKAngle.Value,
                Beads = chkBeads.Checked,
                ContactAngle = (double)nContact.Value,
                StrapWidth = (double)nStrapW.Value,
                StrapGap = (double)nStrapGap.Value,
                Backing = chkBacking.Checked,
                BackingDepth = (double)nBackD.Value,
                DrapeFolds = (double)nFolds.Value,
                AvoidText = chkText.Checked,
                Side = Math.Max(0, cSide.SelectedIndex),
                BrickWaveMode = (MapMode && bw) ? 5 : Math.Max(0, cBrickMode.SelectedIndex),
                PlanterRatio = (double)nPlanters.Value / 100.0,
                PlanterLength = (double)nPlanterLen.Value,
                Motif = (ScreenMotif)Math.Max(0, cMotif.SelectedIndex),
                Outline = (ScreenOutline)Math.Max(0, cOutline.SelectedIndex),
                MotifSize = (double)nMotifSize.Value,
                MotifAngle = (double)nMotifAngle.Value,
                CornerRound = (double)nRound.Value,
                OneScreen = chkOneScreen.Checked,
                Continuous = chkContinuous.Checked,
                Mirror = chkMirror.Checked,
                BorderWidth = (double)nBorderW.Value,
                BorderMotif = (ScreenMotif)Math.Max(0, cBorderMotif.SelectedIndex),
                Medallion = chkMedallion.Checked,
                MedallionMotif = (ScreenMotif)Math.Max(0, cMedMotif.SelectedIndex),
                MedallionSize = (double)nMedSize.Value / 100.0,
                SlatWidth = chkSlats.Checked ? (double)nSlatW.Value : 0,
                SlatGap = (double)nSlatGap.Value,
                MixMode = Math.Max(0, cMix.SelectedIndex),
                MixShare = (double)nMixShare.Value / 100.0,
                Material2 = cMat2.SelectedIndex > 0 ? DialogBase.MatName(cMat2) : "Pelvatra - Black Marble",
                JointFill = chkJoint.Checked,
                JointMaterial = cJointMat.SelectedIndex > 0 ? DialogBase.MatName(cJointMat) : "Pelvatra - Grass",
                CurveOn = CurveActive && AnyLineDrawn(),
                Lines = ClosingLines.Copy(lines),
                CurveKind = FirstDrawn().Kind,
                CurvePts = FirstDrawn().Pts,
                CurveWidth = FirstDrawn().Width,
                CurveFloor = FirstDrawn().Floor,
                TreePitSpacing = Context == FacadeContext.Floor ? (double)nPitSp.Value : 0,
                TreePitSize = (double)nPitSize.Value,
                TreeLayout = Math.Max(0, cTreeLayout.SelectedIndex),
                TreeEdge = (double)nTreeEdge.Value,
                TreePitShape = Math.Max(0, cPitShape.SelectedIndex),
                TreePitVary = (double)nPitVary.Value,
                TreeAngle = (double)nTreeAngle.Value,
                TreeTurnRandom = chkTurnRnd.Checked,
                TreeKerbWidth = (double)nKerbW.Value,
                TreeKerbHeight = (double)nKerbH.Value,
                TreeKerbHeightMax = (double)nKerbH2.Value,
                TreeSoilDrop = (double)nSoilDrop.Value,
                TreeHeightBy = Math.Max(0, cTreeHBy.SelectedIndex),
                TreeTiers = (int)nTiers.Value,
                TreeTierStep = (double)nTierStep.Value,
                TreeSeat = chkSeat.Checked,
                TreeSeatHeight = (double)nSeatH.Value,
                TreeSeatWidth = (double)nSeatW.Value,
                BandWidth = (double)nBandW.Value / 100.0,
                BandAngle = (double)nBandA.Value,
                PatScale = (double)nPatScale.Value / 100.0, PatAngle = (double)nPatAngle.Value,
                PatRepeat = (int)nPatRepeat.Value, PatMirror = Math.Max(0, cPatMirror.SelectedIndex),
                PatBias = (double)nPatBias.Value / 100.0, PatContrast = (double)nPatContrast.Value / 100.0,
                PatSteps = (int)nPatSteps.Value, PatRough = (double)nPatRough.Value / 100.0,
                Pattern2 = Math.Max(0, cPattern2.SelectedIndex) - 1,
                Blend = Math.Max(0, cBlend.SelectedIndex), Blend2 = (double)nBlend2.Value / 100.0,
                ThickVary = chkThickVary.Checked, ThickMin = (double)nThickMin.Value,
                ThickMax = (double)nThickMax.Value, RaiseVary = (double)nRaiseVary.Value,
                JointDepth = (double)nJointDepth.Value
            };
        }

        /// <summary>
        /// On accept, the dialog's current control state becomes its result.
        /// </summary>
        protected override void OnAccept()
        {
            // Read builds a new object each time, so Result holds its own copy of the closing
            // lines rather than the dialog's live list.
            Result = Read();
        }
    }
}
