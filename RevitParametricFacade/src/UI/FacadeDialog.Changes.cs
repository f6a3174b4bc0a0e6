/*
 * Recomputes, after each settings change, which controls the dialog shows and how their labels
 * read, from the chosen facade type, wall or floor context, picture mode and the state of several
 * check boxes. OnChanged first drops a chosen preset when the design has drifted from it, then
 * goes section by section, and hands paving-specific rows to PavingRows at the end. SameDesign
 * compares two parameter sets as serialized text after Strip blanks placement and materials and
 * rounds doubles. StoreLine and ShowLine move one closing line between the list entry at curLine
 * and the sketching controls, and AnyLineDrawn and FirstDrawn read that list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>The dialog: wall facades and floor paving.</summary>
    public partial class FacadeDialog : DialogBase
    {
        /// <summary>A setting changed: keep the closing line and lay out what applies.</summary>
        protected override void OnChanged()
        {
            SyncLines();
            // A preset only shows while the design still matches it.
            FacadeParameters preset;
            // The preset is cleared only for a real preset (index above 0), never while syncing or
            // Loading, and not while the style or type box has focus, so choosing a preset or a
            // type does not undo itself at once. SameDesign ignores placement and materials, so
            // changing only those keeps the preset shown.
            if (!syncing && cStyle.SelectedIndex > 0 && !Loading && ActiveControl != cStyle && ActiveControl != cType
                && presets.TryGetValue((string)cStyle.SelectedItem, out preset) && !SameDesign(preset, Read()))
            {
                // Raising syncing means that, if setting the index re-enters this method, the
                // check above fails and the reset does not repeat.
                syncing = true;
                cStyle.SelectedIndex = 0;
                syncing = false;
            }
            // The flags below classify the type once. A Picture in image mode 0 counts as a laser
            // screen (arr feeds laser); any other image mode is sol and counts as continuous. For
            // example, Picture with ImgMode 1 gives arr false, sol true, continuous true, laser
            // false.
            FacadeType t = CurType;
            bool floor = Context == FacadeContext.Floor;
            bool pic = t == FacadeType.Picture;
            bool arr = pic && ImgMode() == 0;
            bool sol = pic && !arr;
            bool continuous = t == FacadeType.BarcodeScreen || t == FacadeType.PerforatedScreen || sol;
            bool gridPattern = t == FacadeType.Rhombille;
            bool gridPop = t == FacadeType.OrganicTriangles;
            bool cellPop = t == FacadeType.OrganicCells;
            // Outside OrganicCells cellStyle is -1, so later tests such as cellStyle != 2 pass.
            // Math.Max turns an empty selection (-1) into 0.
            int cellStyle = cellPop ? Math.Max(0, cCellStyle.SelectedIndex) : -1;
            bool cells = t == FacadeType.VoronoiCells || t == FacadeType.VoronoiScreen || gridPattern || gridPop || cellPop;
            bool diag = t == FacadeType.Diagrid;
            bool fins = t == FacadeType.VerticalFins || t == FacadeType.HorizontalLouvers;
            bool surface = t == FacadeType.SculptedFins || t == FacadeType.RibbonLouvers;
            bool kin = t == FacadeType.Kinetic;
            bool islam = t == FacadeType.IslamicLattice;
            bool drape = t == FacadeType.Drape;
            bool brick = t == FacadeType.BrickWave;
            bool laser = t == FacadeType.LaserScreen || arr;
            // motif holds only for a laser screen not built from a picture whose motif
            // IslamicMotif accepts; it later shows the contact and strap-gap boxes.
            bool motif = laser && !arr && Core.LayoutEngine.IslamicMotif((ScreenMotif)Math.Max(0, cMotif.SelectedIndex));
            // tiles (one screen) hides the per-panel settings below: fit, outline, continuous,
            // cell width and the joints.
            bool tiles = laser && chkOneScreen.Checked;

            Vis(cSide, !floor);
            Vis(chkText, !floor);
            // Pattern index 21 shows the map section even outside MapMode.
            bool mapShown = MapMode || Math.Max(0, cPattern.SelectedIndex) == 21;
            Show(secMap, mapShown);
            Vis(cMapBase, MapMode);
            // A picture screen opens with the Laser Screen's own settings.
            Show(secScreen, laser);
            Vis(cMotif, laser && !arr);
            Labels[nMotifSize].Text = arr ? "Repeat of your pattern (m)" : "Motif size (m)";
            // Mirroring applies only to a non-picture, non-continuous screen whose motif
            // MirrorMotif accepts.
            Vis(chkMirror, laser && !arr && !chkContinuous.Checked && Core.LayoutEngine.MirrorMotif((ScreenMotif)Math.Max(0, cMotif.SelectedIndex)));
            Vis(chkContinuous, laser && !tiles);
            Vis(cOutline, laser && !tiles);
            Vis(nBorderW, laser);
            // The border motif box appears only once the border is wider than 0.02 m; exactly 0.02
            // keeps it hidden.
            Vis(cBorderMotif, laser && (double)nBorderW.Value > 0.02);
            Vis(chkMedallion, laser);
            Vis(cMedMotif, laser && chkMedallion.Checked);
            Vis(nMedSize, laser && chkMedallion.Checked);
            Vis(chkSlats, laser);
            Vis(nSlatW, laser && chkSlats.Checked);
            Vis(nSlatGap, laser && chkSlats.Checked);
            Show(sec3D, kin || islam || drape || laser || gridPattern);
            Vis(cKinetic, kin);
            Vis(cTiling, islam);
            Vis(nProj, kin || drape || gridPattern);
            KineticType kind = (KineticType)Math.Max(0, cKinetic.SelectedIndex);
            // The angle box applies only to the kinetic kinds listed; every other kind hides it.
            Vis(nKAngle, kin && (kind == KineticType.RotatingRectangles || kind == KineticType.DiscFlip || kind == KineticType.HexagonalTiles || kind == KineticType.SwingFins || kind == KineticType.ScalePetals || kind == KineticType.FoldingTriangles || kind == KineticType.DiscShingles));
            Vis(chkBeads, kin && kind == KineticType.FlowSlits);
            Vis(nContact, islam || motif);
            Vis(nStrapW, islam);
            Vis(nStrapGap, islam || motif);
            Vis(chkBacking, islam || laser);
            Vis(nBackD, (islam || laser) && chkBacking.Checked);
            Vis(nFolds, drape);
            Labels[nProj].Text = drape ? "Fold depth (m)" : (gridPattern ? "Cube relief (m, 0 = flat)" : "Projection / opening (m)");

            Show(secShape, continuous || cells || diag || kin || islam || drape || brick || laser);
            Vis(cShape, continuous);
            Vis(nMinRot, continuous);
            Vis(nMaxRot, continuous);
            Vis(nMinSize, !drape && !brick);
            Vis(nMaxSize, !drape && !brick);
            // The chain tests laser first, then diag, kin and islam, so a laser screen always gets
            // the bar and cut-out wording even where other flags are true.
            Labels[nMinSize].Text = laser ? "Smallest (bars / cut-outs where the pattern is low) (%)" : diag ? "Thinnest bar (%)" : (kin ? "Smallest opening (%)" : (islam ? "Thinnest strap (%)" : "Smallest (%)"));
            Labels[nMaxSize].Text = laser ? "Largest (%)" : diag ? "Thickest bar (%)" : (kin ? "Largest opening (%)" : (islam ? "Thickest strap (%)" : "Largest (%)"));
            Labels[nDepth].Text = laser ? "Plate thickness (m)"
                                  : brick ? (floor ? "Paver thickness (m)" : "Brick depth (m)")
                                  : ((kin || drape) ? "Panel thickness (m)" : (islam ? (floor ? "Inlay thickness (m)" : "Lattice depth (m)") : ((floor && continuous) ? "Tile thickness (m)" : "Thickness (m)")));

            Show(secGrid, continuous || cells || diag || kin || islam || drape || brick || laser);
            // This must follow the Show calls above: in image mode 1 it overrides them and hides
            // both sections.
            if (pic && ImgMode() == 1)
            {
                // The picture cuts shapes out of the wall, so it has no grid and no shapes to keep.
                Show(secGrid, false);
                Show(secShape, false);
            }
            Vis(chkFit, continuous || (laser && !tiles));
            // Fitting the grid to the size works out how many shapes fit, so it overrides these two numbers.
            Vis(nCols, continuous && !chkFit.Checked);
            Vis(nRows, continuous && !chkFit.Checked);
            Vis(chkStagger, continuous || brick);
            Vis(nCellW, !tiles);
            // Rhombille is in cells but is left out here, since it uses only nCellW, labelled as
            // the rhombus side.
            Vis(nCellH, continuous || (cells && !gridPattern) || kin || drape || brick || (laser && !tiles));
            Vis(nGapX, continuous || cells || kin || brick || (laser && !tiles));
            Vis(nGapY, continuous || kin || brick || (laser && !tiles));
            // Jitter applies to irregular cells and to kinetic index 16 only.
            Vis(nJitter, (cells && !gridPattern) || (kin && Math.Max(0, cKinetic.SelectedIndex) == 16));
            // For OrganicCells the frame box is hidden in cell styles 2 and 3.
            Vis(nFrameW, t == FacadeType.VoronoiScreen || gridPop || gridPattern || laser
                                  || (cellPop && cellStyle != 2 && cellStyle != 3));
            Vis(cCellStyle, cellPop);
            Vis(nCellRound, cellPop);
            Vis(chkDense, cells && !gridPattern && Math.Max(0, cPattern.SelectedIndex) != 0);
            Vis(nDiagAngle, diag);
            Vis(nBarW, diag || (laser && (!arr || (double)nBorderW.Value > 0.02 || chkMedallion.Checked)));

            // Name the numbers for what they mean here.
            Labels[nCellW].Text = gridPattern ? "Rhombus side (m)" : (laser ? "Panel width (m)" : (brick ? (floor ? "Paver length (m)" : "Brick length (m)") : (diag ? "Grid spacing (m)" : (islam ? "Pattern size (m)" : ((floor && continuous) ? "Tile width (m)" : "Cell width (m)")))));
            Labels[nCellH].Text = laser ? (floor ? "Panel length (m)" : "Panel height (m)") : (brick ? (floor ? "Paver width (m)" : "Brick height (m)") : ((floor && continuous) ? "Tile length (m)" : (floor ? "Cell length (m)" : "Cell height (m)")));
            Labels[nGapX].Text = laser ? "Joint between panels (m)" : (brick ? (floor ? "Head joint (m)" : "Vertical joint (m)") : (cells ? "Gap between cells (m)" : (floor ? "Joint across (m)" : "Gap across (m)")));
            Labels[nGapY].Text = laser ? "Joint between rows of panels (m)" : (brick ? (floor ? "Joint between rows (m)" : "Bed joint (m)") : (floor ? "Joint along (m)" : "Gap up (m)"));
            Labels[nFrameW].Text = laser ? "Border of each panel (m)" : "Frame width (m)";
            // OrganicCells rewrites labels and visibility set above by cell style, so this block
            // has to come after the general one. Style 1 hides chkDense, jitter and nCellH; style
            // 2 hides chkDense but shows jitter and nCellH.
            if (cellPop)
            {
                Labels[nFrameW].Text = cellStyle == 4 ? "Ring width (m)" : "Web between openings (m)";
                Labels[nMinSize].Text = cellStyle == 4 ? "Lowest ring (%)" : (cellStyle == 2 ? "Smallest oval (%)" : (cellStyle == 3 ? "Smallest stone (%)" : "Smallest opening (%)"));
                Labels[nMaxSize].Text = cellStyle == 4 ? "Highest ring (%)" : (cellStyle == 2 ? "Largest oval (%)" : (cellStyle == 3 ? "Largest stone (%)" : "Largest opening (%)"));
                Labels[nCellRound].Text = cellStyle == 4 ? "Roundness of the rings (%)" : (cellStyle == 3 ? "Roundness of the stones (%)" : (cellStyle == 2 ? "Roundness of the ovals (%)" : "Roundness of the openings (%)"));
                Labels[nCellW].Text = cellStyle == 1 ? "Hexagon width (m)" : (cellStyle == 2 ? "Spacing across (m)" : "Cell width (m)");
                if (cellStyle == 1 || cellStyle == 2) { Vis(chkDense, false); Vis(nJitter, cellStyle == 2); }
                Vis(nCellH, cellStyle != 1);
            }
            Labels[nBarW].Text = laser ? "Bar width (m)" : "Bar width (m)";
            chkFit.Text = laser ? (floor ? "Fit the panels to the floor (equal panels edge to edge)" : "Fit the panels to the wall (equal panels edge to edge)") : "Fit to the size automatically";
            chkStagger.Text = brick ? "Running bond (every other row shifted)" : "Stagger every other row";

            // cBrickMode is hidden in MapMode even when the brick section shows.
            Show(secBrick, brick);
            Vis(cBrickMode, !MapMode);
            // Planter length only matters once there is at least one planter.
            Vis(nPlanterLen, (double)nPlanters.Value > 0);
            Show(secFins, fins || surface);
            Vis(nFinMinA, fins);
            Vis(nFinMaxA, fins);
            Vis(cSurface, surface);
            Vis(nWaves, surface);
            Vis(nPhase, surface);

            // tileable types can vary thickness per piece; then the min and max boxes replace the
            // single depth box.
            bool tileable = continuous || cells || diag || islam || laser || brick || t == FacadeType.Paving;
            Show(secHeight, true);
            Vis(chkThickVary, tileable);
            Vis(nThickMin, tileable && chkThickVary.Checked);
            Vis(nThickMax, tileable && chkThickVary.Checked);
            Vis(nRaiseVary, tileable);
            // Fins and sculpted surfaces never show nDepth.
            Vis(nDepth, !fins && !surface && (!tileable || !chkThickVary.Checked));
            Vis(nJointDepth, (continuous || cells || diag || islam) && chkJoint.Checked);

            // Brick hides the pattern controls except in brick mode 5; a picture cut-out (sol)
            // always hides them.
            Show(secPatCtl, (!brick || cBrickMode.SelectedIndex == 5) && !sol);
            // Index 0 of cPattern2 means no second pattern, so subtracting one gives -1 for none
            // and otherwise the pattern number; index 3 gives pattern 2.
            int pat2 = Math.Max(0, cPattern2.SelectedIndex) - 1;
            int blendHow = Math.Max(0, cBlend.SelectedIndex);
            Vis(cBlend, pat2 >= 0);
            // The blend amount shows only for blend modes 0 and 4.
            Vis(nBlend2, pat2 >= 0 && (blendHow == 0 || blendHow == 4));
            PatternType pat = (PatternType)Math.Max(0, cPattern.SelectedIndex);
            bool point = UsesPoint();
            patternHint.Visible = point;
            Vis(cPattern, !brick && !MapMode && !sol);
            Vis(nAttX, point); Vis(nAttY, point); Vis(nAttR, pat == PatternType.Attractor || pat == PatternType.AttractorBand || pat == PatternType.Peaks);
            Vis(nBandW, pat == PatternType.AttractorBand || pat == PatternType.DiagonalBand);
            Vis(nBandA, pat == PatternType.AttractorBand || pat == PatternType.DiagonalBand);
            // waves lists the patterns that take a frequency and rand those that take a seed; each
            // is tested on both the main and the second pattern.
            Func<PatternType, bool> waves = q => q == PatternType.Ripple || q == PatternType.Wave || q == PatternType.Noise
                || q == PatternType.Spiral || q == PatternType.Sunburst || q == PatternType.StripesHorizontal
                || q == PatternType.StripesVertical || q == PatternType.Checker || q == PatternType.Concentric
                || q == PatternType.Cellular || q == PatternType.Interference || q == PatternType.Chevron || q == PatternType.Contours
                || q == PatternType.Hexagons || q == PatternType.Peaks;
            Func<PatternType, bool> rand = q => q == PatternType.Random || q == PatternType.Noise || q == PatternType.Cellular || q == PatternType.Contours
                || q == PatternType.Peaks;
            // With no second pattern pat2t falls back to 0, but every use is guarded by pat2 >= 0.
            PatternType pat2t = (PatternType)(pat2 >= 0 ? pat2 : 0);
            Vis(nFreq, waves(pat) || (pat2 >= 0 && waves(pat2t)));
            // Roughness above 0 and the cell, brick and non-picture laser layouts also need a
            // seed, whatever the pattern.
            Vis(nSeed, rand(pat) || (pat2 >= 0 && rand(pat2t)) || (double)nPatRough.Value > 0
                || cells || brick || (laser && !arr));
            // Brick has no attractor radius, frequency or invert, so they are hidden even if the
            // pattern tests above showed them.
            if (brick) { Vis(nAttR, false); Vis(nFreq, false); Vis(chkInvert, false); }
            else Vis(chkInvert, true);

            // A picture cut-out forces pat to Image, so the image checks below follow it, and
            // hides every pattern-shaping box shown above.
            if (sol) { pat = PatternType.Image; patternHint.Visible = false; Vis(nAttX, false); Vis(nAttY, false); Vis(nAttR, false); Vis(nBandW, false); Vis(nBandA, false); Vis(nFreq, false); Vis(nSeed, false); }
            bool usesImage = (pat == PatternType.Image || sol) && !brick && !MapMode;
            // Toggles the container of the image buttons, not each button.
            Vis(bImg[0].Parent, usesImage && !sol);
            Vis(lblImg, usesImage && !sol);
            bool imgMask = pic && ImgMode() == 1;
            Vis(bPic, pic);
            Vis(lblPic, pic);
            Vis(cImgMode, pic);
            // The image-dependent boxes below only show once an image is loaded (patImg not
            // empty).
            Vis(chkImgSwap, arr && patImg.Length > 0);
            if (pic) ShowImageInfo();
            Vis(cImgFit, usesImage && patImg.Length > 0);
            // The tile count applies only to fit mode 2 and not in mask mode.
            Vis(nImgTiles, usesImage && patImg.Length > 0 && cImgFit.SelectedIndex == 2 && !imgMask);
            Vis(nImgContrast, usesImage && patImg.Length > 0 && !imgMask);
            Vis(chkImgExact, false);
            Vis(nImgThr, imgMask && patImg.Length > 0);
            // Shape index 134 is the shape taken from an image, which brings up its own image
            // buttons and threshold.
            bool shapeImg = cShape.SelectedIndex == 134;
            Vis(bShp[0].Parent, shapeImg);
            Vis(lblShp, shapeImg);
            Vis(nShapeThr, shapeImg && shpImg.Length > 0);
            Vis(chkShapeLight, shapeImg && shpImg.Length > 0);
            bool flatWall = !brick && !fins && !surface;
            Show(secCurve, flatWall);
            UpdateCurveHint();
            // All line controls follow chkCurve; the node boxes also need selNode to be a valid
            // index into curvePts.
            foreach (Control c in new Control[] { cLine, chkLineOn, cCurveKind, nCurveW, nCurveF, nLineX, nLineY, nLineTurn, nLineLen, nLineStart, nLineEnd }) Vis(c, chkCurve.Checked);
            foreach (Control c in new Control[] { nNodeX, nNodeY }) Vis(c, chkCurve.Checked && selNode >= 0 && selNode < curvePts.Count);

            // Patterns centred on a point say the point can be moved; every other pattern says the
            // whole pattern slides.
            patternHint.Text = (pat == PatternType.Attractor || pat == PatternType.AttractorBand || pat == PatternType.Radial || pat == PatternType.Ripple
                || pat == PatternType.Spiral || pat == PatternType.Sunburst || pat == PatternType.DiamondRadial || pat == PatternType.FadeCenter
                || pat == PatternType.Concentric || pat == PatternType.Interference || pat == PatternType.Peaks)
                                 ? "Drag the point in the preview to move the centre"
                                 : "Drag in the preview to slide the pattern";

            // ok marks the types whose output mode can be chosen. Output 2 adds a void threshold,
            // any output but 0 allows filling the voids, and output 1 hides cMat unless fins or
            // surface.
            bool ok = continuous || cells || diag || islam;
            bool hasMass = !(Context == FacadeContext.Floor);
            Show(secOut, true);
            Vis(cOutput, ok);
            Vis(nVoidThr, ok && cOutput.SelectedIndex == 2);
            bool filling = ok && cOutput.SelectedIndex != 0;
            Vis(cMat, (!ok || cOutput.SelectedIndex != 1) || fins || surface);

            // pavingHere adds Paving to the types that can mix two materials and take joints and
            // tree pits.
            bool pavingHere = continuous || cells || diag || islam || t == FacadeType.Paving;
            int mixHow = Math.Max(0, cMix.SelectedIndex);
            Vis(cMix, pavingHere);
            Vis(nMixShare, pavingHere && (mixHow == 1 || mixHow == 2));
            Vis(cMat2, pavingHere && mixHow > 0);
            Vis(chkJoint, pavingHere);
            // The joint material is needed for joints, for tree pits on a floor (pit spacing above
            // 0), or as the third material of Rhombille in mix mode 3.
            Vis(cJointMat, pavingHere && (chkJoint.Checked || (floor && (double)nPitSp.Value > 0) || (gridPattern && mixHow == 3)));
            bool pit = pavingHere && floor && (double)nPitSp.Value > 0;
            Show(secTrees, pavingHere && floor);
            foreach (Control c in new Control[] { cTreeLayout, nTreeEdge, cPitShape, nPitSize, nPitVary, nTreeAngle,
                                                  chkTurnRnd, nKerbW, nKerbH, nKerbH2, nTiers, chkSeat }) Vis(c, pit);
            // A pit is raised when the taller kerb exceeds 5 mm; kerbs of 0.004 and 0.003 m stay
            // flat and hide the soil drop.
            bool raisedPit = (double)Math.Max(nKerbH.Value, nKerbH2.Value) > 0.005;
            // The tree height choice only shows when the second kerb is taller than the first.
            Vis(cTreeHBy, pit && nKerbH2.Value > nKerbH.Value);
            Vis(nSoilDrop, pit && raisedPit);
            Vis(nTierStep, pit && nTiers.Value > 1);
            Vis(nSeatH, pit && chkSeat.Checked);
            Vis(nSeatW, pit && chkSeat.Checked);
            Labels[cJointMat].Text = (gridPattern && mixHow == 3 && !chkJoint.Checked) ? "Third material (third side)" : "Joint / pit fill material";
            Labels[nMixShare].Text = mixHow == 2 ? "Second where the pattern is below (%)" : "Share of the second (%)";
            Vis(chkFillVoids, filling);
            Vis(cVoidMat, filling && chkFillVoids.Checked);
            Vis(nGlassRecess, filling && chkFillVoids.Checked);
            Vis(nMassCut, filling && hasMass);

            // PavingRows runs last because for Paving it overrides visibility and labels set
            // above.
            PavingRows(t);
            NumberCards();
        }

        /// <summary>The per-pavement layouts: which settings each one really uses.</summary>
        private void PavingRows(FacadeType t)
        {
            // Any other type only hides the pavement style box and returns.
            bool pave = t == FacadeType.Paving;
            Vis(cPaveStyle, pave);
            if (!pave) return;
            // The selection is clamped into PaveOffered, which maps list position to layout number
            // p; an empty selection (-1) reads entry 0 and a too-large index reads the last.
            int p = Core.LayoutEngine.PaveOffered[Math.Max(0, Math.Min(Core.LayoutEngine.PaveOffered.Length - 1, cPaveStyle.SelectedIndex))];

            // Reset: hide the settings no pavement uses, then show only what applies.
            foreach (Control c in new Control[] { cCellStyle, nCellH, nGapY, nCols, nRows, cShape, chkDense, nFrameW, nDiagAngle })
                Vis(c, false);
            // Every pavement uses a size and a joint.
            Vis(nCellW, true);
            Vis(nGapX, true);
            Vis(nCellRound, p == 0 || p == 3 || p == 4);
            Vis(nJitter, p == 1 || p == 3 || p == 4);
            Vis(nBarW, p == 2);
            Vis(nMinSize, p == 3 || p == 4);
            Vis(nMaxSize, p == 3);
            Vis(nMinRot, p == 3);
            Vis(nMaxRot, p == 3);

            // The same boxes, but saying what they hold in this pavement.
            Labels[nCellW].Text = p == 1 ? "Band width (m)" : p == 2 ? "Circle spacing (m)"
                : p == 5 ? "Slab size (m)" : p == 7 ? "Paver spacing (m)"
                : ((p == 6 || p == 9) ? "Plank length (m)" : (p == 8 ? "Brick length (m)" : "Tile size (m)"));
            // Layouts 5 and 8 read the gap as a grass strip between pieces.
            Labels[nGapX].Text = (p == 5 || p == 8) ? "Grass strip (m, 0 = touching)" : "Joint width (m, 0 = touching)";
            Labels[nCellRound].Text = p == 0 ? "Rounded corners (%)" : (p == 3 ? "Paver corner rounding (%)" : (p == 4 ? "Rounded cells near the tree (%)" : "Rounded cells near the tree (%)"));
            Labels[nJitter].Text = p == 1 ? "Waviness of the bands (%)" : (p == 3 ? "Bend of the grid (%)" : "Break-up near the tree (%)");
            Labels[nBarW].Text = "Ring band width (m)";
            Labels[nMinSize].Text = p == 4 ? "Cell size at the tree (%, 100 = touching)" : "Paver size at the tree (%)";
            Labels[nMaxSize].Text = "Paver size far away (%)";
            Labels[nMinRot].Text = "Turn far away (°)";
            Labels[nMaxRot].Text = "Turn at the tree (°)";
        }

        /// <summary>
        /// Two designs count as the same when their stripped copies serialize to identical text.
        /// </summary>
        private static bool SameDesign(FacadeParameters a, FacadeParameters b)
        {
            string x = SettingsStore.Serialize(Strip(a));
            string y = SettingsStore.Serialize(Strip(b));
            return x == y;
        }

        // What does not count as a change: placement, side, text avoidance, replacing and materials,
        // and the floating-point noise below two decimals.
        private static FacadeParameters Strip(FacadeParameters p)
        {
            // The fields below are written on the object Clone returns, not on p; two designs that
            // differ only in these fields compare equal.
            FacadeParameters s = p.Clone();
            s.Offset = 0.0;
            s.Side = 0;
            s.AvoidText = true;
            s.Material = "";
            s.ReplaceExisting = true;
            s.GlassMaterial = "";
            s.Material2 = "";
            s.JointMaterial = "";
            // Reflection rounds every public double field and every readable, writable double
            // property to two decimals, so 1.2000000001 and 1.1999999 both become 1.2.
            foreach (FieldInfo f in typeof(FacadeParameters).GetFields())
                if (f.FieldType == typeof(double)) f.SetValue(s, Math.Round((double)f.GetValue(s), 2));
            foreach (PropertyInfo pr in typeof(FacadeParameters).GetProperties())
                if (pr.PropertyType == typeof(double) && pr.CanWrite && pr.CanRead) pr.SetValue(s, Math.Round((double)pr.GetValue(s, null), 2), null);
            return s;
        }

        /// <summary>Whether any closing line is showing a curve.</summary>
        private bool AnyLineDrawn()
        {
            // Storing first makes the line currently being edited count.
            StoreLine();
            // A line counts only when switched on and its text parses into at least two points.
            foreach (ClosingLine l in lines) if (l.On && ClosingLines.Points(l.Pts).Count >= 2) return true;
            return false;
        }

        /// <summary>The first line that is showing a curve, for features that only read one.</summary>
        private ClosingLine FirstDrawn()
        {
            // Unlike AnyLineDrawn, this ignores the On flag and does not store the screen first.
            // With no drawn line it returns the first entry, or a new empty line that is not added
            // to the list.
            foreach (ClosingLine l in lines) if (ClosingLines.Points(l.Pts).Count >= 2) return l;
            return lines.Count > 0 ? lines[0] : new ClosingLine();
        }

        /// <summary>The closing line on screen goes back into its own list entry.</summary>
        private void StoreLine()
        {
            // The list is never empty afterwards, and curLine is clamped; with three lines a
            // curLine of 5 becomes 2.
            if (lines.Count == 0) lines.Add(new ClosingLine());
            curLine = Math.Max(0, Math.Min(lines.Count - 1, curLine));
            // Before the controls exist only the list and the index are fixed up.
            if (chkLineOn != null)
            {
                ClosingLine l = lines[curLine];
                l.Pts = CurveText();
                l.Kind = Math.Max(0, cCurveKind.SelectedIndex);
                l.On = chkLineOn.Checked;
                l.Width = (double)nCurveW.Value;
                // Percent boxes are stored as fractions (40 becomes 0.4); ShowLine multiplies by
                // 100 on the way back.
                l.Floor = (double)nCurveF.Value / 100.0;
                l.MoveX = (double)nLineX.Value;
                l.MoveY = (double)nLineY.Value;
                l.Turn = (double)nLineTurn.Value;
                l.Length = (double)nLineLen.Value / 100.0;
                l.Start = (double)nLineStart.Value / 100.0;
                l.End = (double)nLineEnd.Value / 100.0;
            }
        }

        /// <summary>The line picked in the list comes onto the sketching page.</summary>
        private void ShowLine()
        {
            // Mirrors StoreLine: the same guards, then the values flow from the entry into the
            // controls.
            if (lines.Count == 0) lines.Add(new ClosingLine());
            curLine = Math.Max(0, Math.Min(lines.Count - 1, curLine));
            ClosingLine l = lines[curLine];
            // The previous flags are saved and restored in finally rather than cleared, so an
            // outer caller that already set them keeps them.
            bool s = syncing;
            syncing = true;
            bool ld = Loading;
            Loading = true;
            try
            {
                // The kind is clamped to 0–4 so a stored value outside the box's range cannot be
                // assigned.
                cCurveKind.SelectedIndex = Math.Max(0, Math.Min(4, l.Kind));
                chkLineOn.Checked = l.On;
                Set(nCurveW, l.Width);
                Set(nCurveF, l.Floor * 100.0);
                Set(nLineX, l.MoveX);
                Set(nLineY, l.MoveY);
                Set(nLineTurn, l.Turn);
                Set(nLineLen, l.Length * 100.0);
                Set(nLineStart, l.Start * 100.0);
                Set(nLineEnd, l.End * 100.0);
                // Points are rebuilt from the line's text, and selection and drag are reset
                // because node indices belonged to the previous line.
                curvePts.Clear();
                curvePts.AddRange(ClosingLines.Points(l.Pts));
                selNode = -1;
                dragNode = -1;
                RefreshLineList();
                UpdateNodeBoxes();
            }
            finally { Loading = ld; syncing = s; }
            // Runs after the flags are restored, so the hint sees the normal state.
            UpdateCurveHint();
        }
    }
}
