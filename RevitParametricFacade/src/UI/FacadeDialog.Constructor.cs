/*
 * Builds the whole editing dialog for one facade or floor pattern, then fills it from the starting
 * parameters. The constructor creates each card and its controls, choosing labels and type lists
 * by whether the context is a floor or a wall. It wires the change handlers and the preview's
 * mouse handlers, then clears Loading and loads the values. Most handlers return early while
 * Loading or syncing is set, so building and filling the controls fires none of them. The mouse
 * code shares the drag state fields, the preview scale and offset, and curvePts, which holds the
 * shaped line's points as fractions of the host's length and height.
 */
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Everything about one facade in one place: the type, its styles and every setting.
    /// </summary>
    public partial class FacadeDialog : DialogBase
    {
        // -1 cancel, 0 pick walls, 1 pick a face, 2 floors
        public int PickKind = -1;
        string hostLabel = "";

        /// <summary>
        /// Facade types offered in the Type combo, in this order. The geographic map entry is
        /// appended after them, so it sits at index types.Count.
        /// </summary>
        readonly System.Collections.Generic.List<Core.FacadeType> types = new System.Collections.Generic.List<Core.FacadeType> { };
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Panel, string>> cards = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Panel, string>>();
        readonly System.Collections.Generic.Dictionary<Panel, bool> cardOn = new System.Collections.Generic.Dictionary<Panel, bool>();
        /// <summary>
        /// Types a geographic map can be built from. The "Made of" combo lists them in the same
        /// order.
        /// </summary>
        readonly System.Collections.Generic.List<Core.FacadeType> mapBases = new System.Collections.Generic.List<Core.FacadeType>();
        readonly System.Collections.Generic.List<Core.ClosingLine> lines = new System.Collections.Generic.List<Core.ClosingLine>();
        /// <summary>
        /// Points of the closing line being shaped, as fractions (0 to 1) of wallL across and wallH
        /// up. The line drag below clamps every point to that range.
        /// </summary>
        readonly System.Collections.Generic.List<Core.Pt2> curvePts = new System.Collections.Generic.List<Core.Pt2>();

        /// <summary>
        /// The base title defaults to "Floor pattern" or "Facade" by context. Only the exact title
        /// "Edit facade" turns the confirm button into "Update"; any other title gives "Create".
        /// </summary>
        public FacadeDialog(Core.FacadeParameters init, double L, double H, int hosts,
            System.Collections.Generic.List<Core.MaterialInfo> materials, string title,
            System.Collections.Generic.List<System.Collections.Generic.List<Core.Pt2>> regionLoops, FacadeContext ctx, bool canSelect)
            : base(title ?? (ctx == FacadeContext.Floor ? "Floor pattern" : "Facade"), ctx == FacadeContext.Floor ? "Tiles, pavers, inlays and gratings on floors, roofs and ceilings" : "Parametric facades on walls and faces", title == "Edit facade" ? "Update" : "Create", materials)
        {
            // Held until every control exists: the changes made while building raise no layout.
            Loading = true;
            // Context must be set before the controls below are built, because the constructor
            // reads it as well as ctx.
            Context = ctx;
            // Floors use their own style list; walls use the layout engine's shared presets.
            presets = ctx == FacadeContext.Floor ? FloorStyles() : Core.LayoutEngine.Presets;
            // A non-positive length or height falls back to 12 by 6. The mouse code divides by
            // wallL and wallH, so they must not be zero.
            wallL = L > 0 ? L : 12; wallH = H > 0 ? H : 6; hostCount = hosts;

            // The host
            region = regionLoops;
            // The floor and wall lists differ in content and order. The combo index maps straight
            // into types, so changing this order changes what each index means.
            if (ctx == FacadeContext.Floor)
                types.AddRange(new[] { Core.FacadeType.Picture, Core.FacadeType.Paving, Core.FacadeType.Panels,
                    Core.FacadeType.PerforatedScreen, Core.FacadeType.VoronoiCells, Core.FacadeType.VoronoiScreen,
                    Core.FacadeType.OrganicCells, Core.FacadeType.OrganicTriangles,
                    Core.FacadeType.Rhombille, Core.FacadeType.Diagrid, Core.FacadeType.IslamicLattice,
                    Core.FacadeType.LaserScreen, Core.FacadeType.Kinetic, Core.FacadeType.BrickWave });
            else
                types.AddRange(new[] { Core.FacadeType.Picture, Core.FacadeType.OrganicCells, Core.FacadeType.VoronoiScreen,
                    Core.FacadeType.OrganicTriangles,
                    Core.FacadeType.Panels, Core.FacadeType.PerforatedScreen, Core.FacadeType.LaserScreen,
                    Core.FacadeType.VerticalFins, Core.FacadeType.HorizontalLouvers,
                    Core.FacadeType.VoronoiCells, Core.FacadeType.Rhombille, Core.FacadeType.Diagrid,
                    Core.FacadeType.SculptedFins, Core.FacadeType.RibbonLouvers,
                    Core.FacadeType.Kinetic, Core.FacadeType.IslamicLattice, Core.FacadeType.Drape });
            // Both select bars are built only when canSelect is true. The values passed to Pick
            // match the codes in PickKind's comment: 0 walls, 1 faces, 2 floors.
            if (canSelect)
            {
                if (ctx == FacadeContext.Floor) SelectBar("Select floors, roofs or ceilings", "", () => Pick(2));
                else SelectBar("Select walls", "", () => Pick(0), "Select faces / masses", () => Pick(1));
                UpdateSelectStatus();
            }

            // Type and style
            var sType = Card("Type and style");
            // Display names are built in the same order as types, so combo index i names types[i].
            var typeItems = new System.Collections.Generic.List<string>();
            foreach (var t in types) typeItems.Add(TypeName(t));
            // The map entry's wording depends on the context, but it is always the last item.
            string OutlineName = Context == FacadeContext.Floor ? "Geographic inlay (coastlines and borders)" : "Geographic map (coastlines and borders)";
            typeItems.Add(OutlineName);
            if (ctx == FacadeContext.Floor) mapBases.AddRange(new[] { Core.FacadeType.Panels, Core.FacadeType.PerforatedScreen });
            else mapBases.AddRange(new[] { Core.FacadeType.PerforatedScreen, Core.FacadeType.Panels, Core.FacadeType.Kinetic, Core.FacadeType.VerticalFins, Core.FacadeType.HorizontalLouvers });
            // MaxDropDownItems of 20 lets most of the list show without scrolling.
            cType = Combo(sType, "Type", typeItems.ToArray(), true);
            cType.MaxDropDownItems = 20;
            bPic = Button(sType, "Pick your image...", () => LoadPatternImage(), true);
            lblPic = Note(sType, "", 30);
            // The three modes set how a picked picture becomes the facade. ImgModeChosen reacts to
            // the choice.
            cImgMode = Combo(sType, "Make it",
                new[] { "A pattern - recognised and repeated (laser-cut screen)",
                        "Exact - the picture once, traced as it is",
                        "Pixels - its light and dark size the panels" }, true);
            // Skipped while Loading or syncing is set, so changes made by code while either flag
            // is up do not run ImgModeChosen.
            cImgMode.SelectedIndexChanged += (a, b) => { if (!Loading && !syncing) ImgModeChosen(); };
            chkImgSwap = Check(sType, "Swap the plate and the openings");
            cStyle = Combo(sType, "Style (made for this type)", new[] { "Custom" }, true);
            cStyle.MaxDropDownItems = 24;
            // The Note height argument is 30 here and 34 or 46 for longer texts below.
            Note(sType, Loc.T("A style is only a start: every setting below stays free to change."), 30);
            // Starts checked but hidden, so OnMass3D decides whether the 3D view is in use. The
            // mouse handlers return early whenever OnMass3D is true.
            chkOnMass = Check(sType, "Show it on the mass (3D · drag to turn it)");
            chkOnMass.Checked = true;
            chkOnMass.Visible = false;
            // The orbit control follows OnMass3D each time the box changes, and the preview is
            // redrawn in the new mode.
            chkOnMass.CheckedChanged += (a, b) => { orbit3.Enabled = OnMass3D; Redraw(); };
            // Attached to the preview now but disabled, so dragging in the flat preview does not
            // turn a 3D view.
            orbit3.Attach(Preview); orbit3.Enabled = false;
            orbit3.Changed += () => Redraw();

            // ---- Cards to show or hide on their own --------------------------
            SectionToggleSetup(sType);
            secMap = Card("Geographic outlines");
            var baseNames = new System.Collections.Generic.List<string>();
            foreach (var t in mapBases) baseNames.Add(TypeName(t));
            // Item order matches mapBases, so the selected index maps straight into it.
            cMapBase = Combo(secMap, "Made of", baseNames.ToArray(), true);
            // The country list comes from the built-in world map.
            mapRegions = Core.WorldMap.RegionNames();
            var regionShown = new System.Collections.Generic.List<string>();
            // regionShown is built one item per region in mapRegions. Their indices line up, so an
            // index found in either list names the same region.
            foreach (var r in mapRegions)
                regionShown.Add(r == "World" ? "All continents (the globe)"
                    : r == "World without Antarctica" ? "All continents without Antarctica" : r);
            cMapRegion = Combo(secMap, "Area (continent, region or country)", regionShown.ToArray(), true);
            cMapRegion.MaxDropDownItems = 24;
            // Editable, so typing "Fr" can suggest "France". Typed text that matches no item
            // leaves SelectedIndex at -1 until Validating resolves it.
            cMapRegion.DropDownStyle = ComboBoxStyle.DropDown;          // start typing Fr... -> France
            cMapRegion.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            cMapRegion.AutoCompleteSource = AutoCompleteSource.ListItems;
            // When focus leaves, typed text is matched without regard to case, first against the
            // shown names, then against the raw region names. The shown names cover "World", which
            // appears as "All continents (the globe)". If nothing matches, index 0 is chosen, so
            // an index is always set afterwards.
            cMapRegion.Validating += (a, b) =>
            {
                if (cMapRegion.SelectedIndex < 0)
                {
                    int i = regionShown.FindIndex(n => string.Equals(n, cMapRegion.Text, System.StringComparison.OrdinalIgnoreCase));
                    if (i < 0) i = mapRegions.FindIndex(n => string.Equals(n, cMapRegion.Text, System.StringComparison.OrdinalIgnoreCase));
                    // Math.Max turns a failed lookup (-1) into 0, the first region.
                    cMapRegion.SelectedIndex = System.Math.Max(0, i);
                }
            };
            cMapFit = Combo(secMap, ctx == FacadeContext.Floor ? "On the floor" : "On the wall",
                new[] { ctx == FacadeContext.Floor ? "The whole map on the floor" : "The whole map on the wall",
                        ctx == FacadeContext.Floor ? "Fill the floor (crop the edges)" : "Fill the wall (crop the edges)" }, true);
            nMapZoom   = Num(secMap, "Zoom (%)", 20, 800, 0, 10);
            nMapOthers = Num(secMap, "Other land around it (%)", 0, 100, 0, 5);
            nMapSoft   = Num(secMap, "Soft coasts (%)", 0, 10, 1, 0.1m);
            chkMapBorders = Check(secMap, "Show the borders between countries");
            Note(secMap, Loc.T("Real outlines in their real places (Natural Earth). Drag in the preview to move the map."), 34);

            // Floors call this card "Module and joints"; walls call it "Grid".
            secGrid = Card(ctx == FacadeContext.Floor ? "Module and joints" : "Grid");
            chkFit = Check(secGrid, "Fit to the size automatically");
            nCols      = Num(secGrid, "Columns", 1, 2000, 0);
            nRows      = Num(secGrid, "Rows", 1, 2000, 0);
            cCellStyle = Combo(secGrid, "Cell style", Core.LayoutEngine.CellStyleNames, true);
            cPaveStyle = Combo(secGrid, "Paving design", Core.LayoutEngine.PaveOfferedNames(), true);
            nCellRound = Num(secGrid, "Roundness of the openings (%)", 0, 100, 0, 5);
            nCellW = Num(secGrid, "Cell width (m)", 0.02m, 20m, 3, 0.01m);
            nCellH = Num(secGrid, "Cell height (m)", 0.02m, 20m, 3, 0.01m);
            // The gap boxes accept negative values down to -5 m, unlike the sizes above them.
            nGapX  = Num(secGrid, "Gap across (m)", -5m, 10m, 3, 0.005m);
            nGapY  = Num(secGrid, "Gap up (m)", -5m, 10m, 3, 0.005m);
            chkStagger = Check(secGrid, "Stagger every other row");
            nJitter    = Num(secGrid, "Randomness (%)", 0, 100, 0, 5);
            chkDense   = Check(secGrid, "Denser cells where the pattern is high (halftone lattice)");
            nFrameW    = Num(secGrid, "Frame width (m)", 0, 2, 3, 0.005m);
            nDiagAngle = Num(secGrid, "Diagonal angle (°)", 15m, 89m, 0, 1m);
            nBarW      = Num(secGrid, "Bar width (m)", 0.01m, 2m, 2, 0.01m);

            secShape = Card(ctx == FacadeContext.Floor ? "Shape of the pieces" : "Shape");
            cShape = ShapeCombo(secShape);
            nMinSize = Num(secShape, "Smallest (%)", 0, 100, 0, 5);
            nMaxSize = Num(secShape, "Largest (%)", 0, 100, 0, 5);
            nMinRot  = Num(secShape, "Rotation from (°)", -180, 180, 0, 5);
            nMaxRot  = Num(secShape, "Rotation to (°)", -180, 180, 0, 5);
            // The second button copies the pattern picture's path into shpImg and retraces it. It
            // does nothing while patImg is empty.
            bShp = Buttons(secShape, "Trace a motif from a picture...", () => LoadShapeImage(),
                "Use the same picture", () => { if (patImg.Length > 0) { shpImg = patImg; Retrace(); } });
            lblShp = Note(secShape, "", 30);
            nShapeThr = Num(secShape, "Motif: dark / light limit (%)", 5, 95, 0, 5);
            chkShapeLight = Check(secShape, "Motif: trace the light part (not the dark)");
            // Both motif settings retrace at once, but only after construction has cleared
            // Loading.
            nShapeThr.ValueChanged += (a, b) => { if (!Loading) Retrace(); };
            chkShapeLight.CheckedChanged += (a, b) => { if (!Loading) Retrace(); };

            secScreen = Card(ctx == FacadeContext.Floor ? "Laser-cut design" : "Screen design");
            cMotif = MotifCombo(secScreen, "Motif");
            cOutline = OutlineCombo(secScreen);
            nMotifSize = Num(secScreen, "Motif size (m)", 0.03m, 5m, 3, 0.01m);
            nMotifAngle = Num(secScreen, "Motif rotation (°)", -180, 180, 0, 5);
            nRound = Num(secScreen, "Rounded corners of the cut-outs (m)", 0, 0.2m, 3, 0.002m);
            // Floors speak of one plate with no joints; walls speak of one screen with no panel
            // joints.
            chkOneScreen = Check(secScreen, ctx == FacadeContext.Floor ? "One plate over the whole floor (no joints)" : "One screen over the whole face (no panel joints)");
            chkContinuous = Check(secScreen, "The motif runs on across the panels");
            chkMirror     = Check(secScreen, "Symmetric (mirror about the panel's centre)");
            nBorderW      = Num(secScreen, "Decorative border band (m, 0 = none)", 0, 1, 3, 0.01m);
            cBorderMotif  = MotifCombo(secScreen, "Border motif");
            chkMedallion = Check(secScreen, "A medallion (8-point star) in the middle of each panel");
            cMedMotif    = MotifCombo(secScreen, "Medallion motif");
            nMedSize     = Num(secScreen, "Medallion size (% of the panel width)", 15, 95, 0, 5);
            // Floors cut strips and walls cut vertical slats. The two boxes below size them.
            chkSlats = Check(secScreen, ctx == FacadeContext.Floor ? "Cut into strips (perforated boards)" : "Cut into vertical slats (perforated fins)");
            nSlatW   = Num(secScreen, ctx == FacadeContext.Floor ? "Strip width (m)" : "Slat width (m)", 0.04m, 2m, 3, 0.01m);
            nSlatGap = Num(secScreen, ctx == FacadeContext.Floor ? "Gap between strips (m)" : "Gap between slats (m)", 0.005m, 1m, 3, 0.005m);
            Note(secScreen, Loc.T("Each panel is a plate with its cut-outs. Bar width, panel size and border are in the module card; thickness in the height card."), 46);

            sec3D = Card(ctx == FacadeContext.Floor ? "3D relief" : "3D panels");
            // Floors label this control "Relief tile"; walls label it "Kinetic panel".
            cKinetic = Combo(sec3D, ctx == FacadeContext.Floor ? "Relief tile" : "Kinetic panel", KineticNames, true);
            cTiling  = Combo(sec3D, "Islamic pattern", TilingNames, true);
            nProj  = Num(sec3D, "Projection / opening (m)", 0, 5, 2, 0.05m);
            nKAngle = Num(sec3D, "Max rotation (°)", 0, 90, 0, 5);
            nContact = Num(sec3D, "Star sharpness (°)", 20, 85, 1, 2.5m);
            nStrapW  = Num(sec3D, "Strap width (m)", 0.005m, 1m, 3, 0.005m);
            nStrapGap = Num(sec3D, "Interlace gap (m)", 0, 1, 3, 0.005m);
            chkBacking = Check(sec3D, ctx == FacadeContext.Floor ? "Base plate under it" : "Backing plate behind");
            chkBeads = Check(sec3D, "Lens beads (instead of long drops)");
            nBackD = Num(sec3D, ctx == FacadeContext.Floor ? "Base plate thickness (m)" : "Backing depth (m)", 0.005m, 1m, 3, 0.005m);
            nFolds = Num(sec3D, "Fabric folds", 0.5m, 40, 1, 0.5m);

            // Relief wave
            secBrick = Card(ctx == FacadeContext.Floor ? "Relief wave" : "Brick wave");
            // The wave modes come from the layout engine. Floors word them as pavers rising, walls
            // as bricks moving.
            cBrickMode = Combo(secBrick, ctx == FacadeContext.Floor ? "The pavers rise" : "The bricks move", Core.LayoutEngine.BrickWaveModes, true);
            nPush      = Num(secBrick, ctx == FacadeContext.Floor ? "Rise (m)" : "Push out (m)", 0, 2, 2, 0.01m);
            nBWaves    = Num(secBrick, "Waves", 0.1m, 20, 1, 0.1m);
            nBPhase    = Num(secBrick, "Shift per row (°)", -180, 180, 0, 1);
            nPlanters  = Num(secBrick, "Planter boxes (%)", 0, 100, 0, 5);
            nPlanterLen = Num(secBrick, ctx == FacadeContext.Floor ? "Planter length (pavers)" : "Planter length (bricks)", 2, 10, 0, 1);

            secFins = Card("Fins and louvers");
            nFinSp  = Num(secFins, "Spacing (m)", 0.05m, 10m, 2, 0.05m);
            nFinT   = Num(secFins, "Blade thickness (m)", 0.005m, 1m, 3, 0.005m);
            nFinMinD = Num(secFins, "Smallest depth (m)", 0.02m, 5m, 2, 0.05m);
            nFinMaxD = Num(secFins, "Largest depth (m)", 0.02m, 5m, 2, 0.05m);
            nFinMinA = Num(secFins, "Angle from (°)", -90, 90, 0, 5);
            nFinMaxA = Num(secFins, "Angle to (°)", -90, 90, 0, 5);
            // The surface names come from the layout engine. Waves and shift below set how the
            // blades follow it.
            cSurface = Combo(secFins, "Surface the blades follow", Core.LayoutEngine.SurfaceNames, true);
            nWaves   = Num(secFins, "Waves per blade", 0, 20, 1, 0.5m);
            nPhase   = Num(secFins, "Shift per blade (°)", -180, 180, 0, 1);

            // secPlace and secHeight refer to the same card, so code using either name reaches
            // these controls.
            secPlace = secHeight = Card(ctx == FacadeContext.Floor ? "Height and thickness" : "Depth and distance from the wall");
            // Floors read this as a rise above the floor; walls read it as a distance from the
            // wall.
            nOffset = Num(secHeight, ctx == FacadeContext.Floor ? "Raise above the floor (m)" : "Distance from the wall (m)", 0, 10, 3, 0.005m);
            nDepth  = Num(secHeight, "Thickness (m)", 0.002m, 2m, 3, 0.002m);
            chkThickVary   = Check(secHeight, "The thickness follows the pattern");
            nThickMin = Num(secHeight, "Thinnest, where the pattern is low (m)", 0.002m, 2m, 3, 0.002m);
            nThickMax = Num(secHeight, "Thickest, where the pattern is high (m)", 0.002m, 2m, 3, 0.002m);
            nRaiseVary = Num(secHeight, ctx == FacadeContext.Floor ? "Rise where the pattern is high (m, 0 = flat)" : "Stand out where the pattern is high (m, 0 = flat)", 0, 3, 3, 0.005m);
            cSide    = Combo(secHeight, "Wall side", new[] { "Exterior", "Interior", "Both sides" }, false);
            chkText  = Check(secHeight, "Leave room for Pelvatra text");

            // Pattern
            secPattern = Card(ctx == FacadeContext.Floor ? "Pattern (what varies the pieces)" : "Pattern");
            cPattern = Combo(secPattern, "Pattern", PatternNames, true);
            cPattern.MaxDropDownItems = 34;
            // A plain label added straight into the card's layout. It spans both columns so its
            // text is not cut to one column's width.
            patternHint = new Label { Text = "Drag the point in the preview to move the pattern", ForeColor = Muted,
                AutoSize = false, Width = 292, Height = 18, Font = new System.Drawing.Font("Segoe UI", 8.25f) };
            T(secPattern).Controls.Add(patternHint);
            T(secPattern).SetColumnSpan(patternHint, 2);
            nAttX = Num(secPattern, "Point across (%)", 0, 100, 0);
            nAttY = Num(secPattern, ctx == FacadeContext.Floor ? "Point along (%)" : "Point up (%)", 0, 100, 0);
            nAttR = Num(secPattern, "Reach (%)", 2, 200, 0, 5);
            nFreq = Num(secPattern, "Frequency (×)", 0.1m, 20, 1, 0.1m);
            nSeed = Num(secPattern, "Variation (seed)", 0, 99999, 0);
            nBandW = Num(secPattern, "Band width (%)", 2, 100, 0);
            nBandA = Num(secPattern, "Band angle (°)", -90, 90, 0, 5);
            chkInvert = Check(secPattern, "Invert the pattern");
            // "Remove it" clears the picture path, refreshes the picture info and reports a
            // change.
            bImg = Buttons(secPattern, "Load a picture...", () => LoadPatternImage(), "Remove it", () => { patImg = ""; ShowImageInfo(); Changed(); });
            lblImg = Note(secPattern, "", 30);
            cImgFit = Combo(secPattern, "Picture on the surface", new[] { "Fill the surface (cropped)", "The whole picture", "Repeat it (tiles)" }, true);
            nImgTiles = Num(secPattern, "Repeats across", 1, 40, 1, 0.5m);
            nImgContrast = Num(secPattern, "Picture contrast (×)", 0.3m, 4, 2, 0.1m);
            chkImgExact = Check(secPattern, "Exact shapes - the picture traced as it is");
            nImgThr = Num(secPattern, "Dark / light limit (%)", 2, 98, 0);

            secPatCtl = Card("Pattern controls");
            nPatScale = Num(secPatCtl, "Scale of the pattern (%)", 5, 2000, 0, 5);
            nPatAngle = Num(secPatCtl, "Turn the pattern (°)", -180, 180, 0, 5);
            nPatRepeat = Num(secPatCtl, "Repeat it (n × n)", 1, 24, 0);
            cPatMirror = Combo(secPatCtl, "Symmetry", new[] { "None", "Mirror left-right", ctx == FacadeContext.Floor ? "Mirror front-back" : "Mirror top-bottom", "Mirror both ways (4)", "Kaleidoscope (8)" }, true);
            nPatBias = Num(secPatCtl, "Balance: fewer ↔ more (%)", -100, 100, 0, 5);
            nPatContrast = Num(secPatCtl, "Contrast: softer ↔ harder (%)", -100, 100, 0, 5);
            nPatSteps = Num(secPatCtl, "Steps (0 = smooth, 2 or more = terraces)", 0, 32, 0, 1);
            nPatRough = Num(secPatCtl, "Roughness (%)", 0, 100, 0, 5);

            // A second pattern over the first
            var secondItems = new System.Collections.Generic.List<string> { "None" };
            secondItems.AddRange(PatternNames);
            cPattern2 = Combo(secPatCtl, "Mix with a second pattern", secondItems.ToArray(), true);
            cPattern2.MaxDropDownItems = 34;
            cBlend = Combo(secPatCtl, "How the two mix", new[] { "Average", "Multiply (both must be high)", "The stronger of the two", "The weaker of the two", "Add", "Difference" }, true);
            nBlend2 = Num(secPatCtl, "Share of the second (%)", 0, 100, 0, 5);

            // Closing lines
            bool f = ctx == FacadeContext.Floor;
            secCurve = Card("Close the pattern with lines");
            chkCurve = Check(secCurve, f ? "Lines close the pattern along them (paths through it)" : "Lines close the openings along them");
            // Starts with a single entry. The add, duplicate and remove buttons below change the
            // list of lines.
            cLine = Combo(secCurve, "Line", new[] { "Line 1" }, true);
            Buttons(secCurve, "Add a line", () => AddLine(), "Duplicate this line", () => DuplicateLine());
            Button(secCurve, "Remove this line", () => RemoveLine());
            chkLineOn = Check(secCurve, "This line closes the pattern");
            cCurveKind = Combo(secCurve, "Shape of this line", Core.ClosingLines.KindNames, true);
            // Buttons returns the buttons it made. Index 1 is "Add nodes", kept so it can show the
            // adding state.
            bAddNodes = Buttons(secCurve, "Draw on the preview", () => StartCurve(), "Add nodes", () => ToggleAddNodes())[1];
            // Delete reports a change only when a node is selected and DeleteSelected returns
            // true. Clear empties the points, stops drawing and adding nodes, updates the hint and
            // reports a change.
            Buttons(secCurve, "Delete selected node", () => { if (selNode >= 0 && DeleteSelected()) Changed(); }, "Clear the line", () => { curvePts.Clear(); drawingCurve = false; SetAdding(false); UpdateCurveHint(); Changed(); });
            curveHint = new Label { ForeColor = Muted, AutoSize = false, Width = 292, Height = 48, Font = new System.Drawing.Font("Segoe UI", 8.25f) };
            T(secCurve).Controls.Add(curveHint); T(secCurve).SetColumnSpan(curveHint, 2);
            // The "open again" distance and the share left open set how far the closing reaches
            // from the line.
            nCurveW = Num(secCurve, "Open again at (m from the line)", 0.05m, 30, 2, 0.05m);
            nCurveF = Num(secCurve, "Left open on the line (%)", 0, 100, 0, 5);
            nLineX  = Num(secCurve, "Move the line across (m)", -500, 500, 2, 0.05m);
            nLineY  = Num(secCurve, f ? "Move the line front-back (m)" : "Move the line up (m)", -500, 500, 2, 0.05m);
            nLineTurn = Num(secCurve, "Turn the line (°)", -360, 360, 1);
            nLineLen = Num(secCurve, "Length (% of the drawn line)", 5, 1000, 0, 5);
            nLineStart = Num(secCurve, "The line starts at (% along it)", 0, 100, 0);
            nLineEnd   = Num(secCurve, "The line ends at (% along it)", 0, 100, 0);
            nNodeX = Num(secCurve, "Selected node: across (m)", -1000, 1000, 3, 0.01m);
            nNodeY = Num(secCurve, f ? "Selected node: front-back (m)" : "Selected node: up (m)", -1000, 1000, 3, 0.01m);
            // These two handlers have no Loading guard, so NodeTyped runs on every value change,
            // including changes made by code.
            nNodeX.ValueChanged += (a, b) => NodeTyped();
            nNodeY.ValueChanged += (a, b) => NodeTyped();

            // Output
            secOut = Card("Solid, void and materials");
            // Index 0 is solid pieces, 1 is voids cut into the host and 2 is both.
            cOutput = Combo(secOut, "Make", new[] { "Solid pieces", ctx == FacadeContext.Floor ? "Voids cut into the floor" : "Voids cut into the wall", "Both: solid and void" }, true);
            nVoidThr = Num(secOut, "Share of voids (%)", 0, 100, 0, 5);
            cMat = MaterialCombo(secOut, "Solid material");
            chkFillVoids = Check(secOut, "Fill the voids with a material");
            cVoidMat = MaterialCombo(secOut, "Void fill material (glass, stone...)");
            nGlassRecess = Num(secOut, "Fill sits back by (m)", 0, 2, 3, 0.005m);
            nMassCut = Num(secOut, "Openings on a mass: cut this deep into it (m, 0 = none)", 0, 20, 2, 0.1m);
            // Index 0 ("None") turns the second material off. The share and the material below
            // apply to the other choices.
            cMix = Combo(secOut, "Second material", new[] { "None", "Random mix", "By the pattern", "Alternating (sides / checker)" }, true);
            nMixShare = Num(secOut, "Share of the second (%)", 0, 100, 0, 5);
            cMat2 = MaterialCombo(secOut, "Second material");
            // Tree spots - recesses with trees
            secTrees = Card("Tree spots and planters");
            // A spacing of 0 places no tree spots.
            nPitSp       = Num(secTrees, "Tree spots every (m, 0 = none)", 0, 50, 1, 0.5m);
            cTreeLayout  = Combo(secTrees, "Layout", Core.LayoutEngine.TreeLayoutNames, true);
            nTreeEdge    = Num(secTrees, "Clear of the edges (m)", 0, 50, 1, 0.1m);
            cPitShape    = Combo(secTrees, "Planter shape", Core.LayoutEngine.TreePitShapeNames, true);
            nPitSize     = Num(secTrees, "Planter size (m)", 0.4m, 12, 1, 0.1m);
            nPitVary     = Num(secTrees, "Size change at random (± %)", 0, 60, 0, 5);
            nTreeAngle   = Num(secTrees, "Turn (°)", -180, 180, 0, 5);
            chkTurnRnd   = Check(secTrees, "Each planter turned at random");
            nKerbW  = Num(secTrees, "Planter wall / kerb (m)", 0.02m, 1m, 2, 0.01m);
            nKerbH  = Num(secTrees, "Lowest planter height (m, 0 = flush kerb)", 0, 3, 2, 0.05m);
            nKerbH2 = Num(secTrees, "Highest planter height (m)", 0, 3, 2, 0.05m);
            cTreeHBy = Combo(secTrees, "Heights follow", Core.LayoutEngine.TreeHeightByNames, true);
            nSoilDrop = Num(secTrees, "Soil below the planter top (m)", 0, 1, 2, 0.01m);
            nTiers    = Num(secTrees, "Stepped tiers around it", 1, 5, 0, 1);
            nTierStep = Num(secTrees, "Tier step width (m)", 0.1m, 3, 2, 0.05m);
            chkSeat   = Check(secTrees, "Seat ledge all around");
            nSeatH    = Num(secTrees, "Seat height (m)", 0.2m, 1.2m, 2, 0.05m);
            nSeatW    = Num(secTrees, "Seat width (m)", 0.2m, 1.5m, 2, 0.05m);

            // Created after the trees card but added to secOut, the output card.
            chkJoint = Check(secOut, "Fill the joints (grass, gravel, grout)");
            cJointMat = MaterialCombo(secOut, "Joint / pit fill material");
            nJointDepth = Num(secOut, "Joint fill thickness (m, 0 = half the pieces)", 0, 1, 3, 0.002m);

            // Type and style changes are handled only after loading and outside syncing, the same
            // guard used for the image mode.
            cType.SelectedIndexChanged += (a, b) => { if (!Loading && !syncing) { TypeChosen(); } };
            cStyle.SelectedIndexChanged += (a, b) => { if (!Loading && !syncing) { StyleChosen(); } };
            // Checks run in a fixed order and each one that handles the press returns. The 3D view
            // ignores clicks, then freehand drawing, then node adding, then the node under the
            // cursor, then line selection and line dragging, and last the pattern point.
            Preview.MouseDown += (o, e) =>
            {
                if (OnMass3D) return;
                if (drawingCurve) { CurveMouseDown(e); return; }
                if (addingNodes)
                {
                    // In adding mode a right click only leaves the mode.
                    if (e.Button == MouseButtons.Right) { SetAdding(false); return; }
                    // Grab a node and take it along: the line reshapes while you drag
                    if (e.Button == MouseButtons.Left)
                    {
                        int n = NodeAt(e.Location);
                        // With no node under the cursor, InsertNode adds one at the click. A
                        // negative result means none was added and no drag starts.
                        if (n < 0) n = InsertNode(e.Location, true);
                        if (n >= 0) { dragNode = n; selNode = n; UpdateNodeBoxes(); Preview.Invalidate(); }
                    }
                    return;
                }
                // Right-click removes a node
                int hit = NodeAt(e.Location);
                // A right click deletes a node only while more than two remain, so a line never
                // drops below two points by this route.
                if (hit >= 0 && e.Button == MouseButtons.Right && curvePts.Count > 2) { curvePts.RemoveAt(hit); UpdateCurveHint(); Changed(); return; }
                if (hit >= 0 && e.Button == MouseButtons.Left) { dragNode = hit; selNode = hit; UpdateNodeBoxes(); Preview.Invalidate(); return; }
                // Click empty space deselects the node
                if (e.Button == MouseButtons.Left && selNode >= 0) { selNode = -1; UpdateNodeBoxes(); }
                // A click on another line makes that line the one you are shaping
                if (e.Button == MouseButtons.Left && e.Clicks < 2 && pvSc > 0 && (curvePts.Count < 2 || !NearLine(e.Location, 7, -1)))
                {
                    // The click switches to another line only when it is away from the current
                    // line, or the current line has fewer than two points.
                    int ol = OtherLineAt(e.Location, 7);
                    if (ol >= 0) { PickLine(ol); }
                }
                // Grab the selected line itself and move it to where you put it
                if (e.Button == MouseButtons.Left && e.Clicks < 2 && curvePts.Count >= 2 && NearLine(e.Location, 7, -1) && pvSc > 0)
                {
                    // Ctrl held at the press chooses turning for the whole drag. The start point
                    // is stored in metres, with y flipped so up is positive. The points are
                    // snapshotted so each move can rebuild from them.
                    lineDrag = true;
                    lineTurn = (Control.ModifierKeys & Keys.Control) != 0;
                    lineFrom = new Core.Pt2((e.X - pvOx) / pvSc, (pvOy - e.Y) / pvSc);
                    lineOrig = new System.Collections.Generic.List<Core.Pt2>(curvePts);
                    return;
                }
                // The pattern point is dragged only when the pattern uses one and the click is
                // more than 30 pixels from the line. This keeps line grabs from also moving the
                // point.
                if (e.Button == MouseButtons.Left && UsesPoint() && e.Clicks < 2 && !NearLine(e.Location, 30))
                { dragging = true; DragTo(e.Location); }
            };
            Preview.MouseMove += (o, e) =>
            {
                if (OnMass3D) return;
                if (drawingCurve)
                {
                    // While the button is held in drawing mode, each move may add a point. The
                    // cursor stays a cross throughout drawing.
                    if (freehandDown) AddCurvePoint(e.Location, 0.006);
                    Preview.Cursor = Cursors.Cross;
                    return;
                }
                // The bounds check guards against dragNode pointing past the list after points
                // were removed.
                if (dragNode >= 0 && dragNode < curvePts.Count && pvSc > 0)
                { curvePts[dragNode] = FromMouse(e.Location, PlacementNow()); Changed(); return; }
                // wallL and wallH must be positive because the move is divided by them to turn
                // metres into fractions.
                if (lineDrag && lineOrig != null && pvSc > 0 && wallL > 0 && wallH > 0)
                {
                    var here = new Core.Pt2((e.X - pvOx) / pvSc, (pvOy - e.Y) / pvSc);
                    // The points are rebuilt from the snapshot on every move rather than shifted
                    // in place, so small moves do not pile up clamping or rounding errors.
                    curvePts.Clear();
                    if (!lineTurn)
                    {
                        // The move in metres becomes a fraction of the host. On a 12 m wide wall,
                        // dragging from x = 3 to x = 6 gives dx = 0.25, so a point at 0.9 would
                        // reach 1.15 and is clamped to 1.
                        double dx = (here.X - lineFrom.X) / wallL, dy = (here.Y - lineFrom.Y) / wallH;
                        foreach (var p in lineOrig)
                            curvePts.Add(new Core.Pt2(System.Math.Max(0, System.Math.Min(1, p.X + dx)), System.Math.Max(0, System.Math.Min(1, p.Y + dy))));
                    }
                    else
                    {
                        // Turn about the centre of the line, the angle of the mouse's own sweep
                        double cx = 0, cy = 0;
                        // The centre is the mean of the points in metres, not in fractions.
                        // Turning in metres keeps the shape from skewing when the host is not
                        // square.
                        foreach (var p in lineOrig) { cx += p.X * wallL; cy += p.Y * wallH; }
                        cx /= lineOrig.Count; cy /= lineOrig.Count;
                        double a0 = System.Math.Atan2(lineFrom.Y - cy, lineFrom.X - cx), a1 = System.Math.Atan2(here.Y - cy, here.X - cx);
                        double turn = a1 - a0;
                        // Shift snaps the turn to steps of π/12 (15°). For example, 0.30 rad
                        // divided by 0.2618 gives 1.15, which rounds to 1, so the turn becomes
                        // 15°.
                        if ((Control.ModifierKeys & Keys.Shift) != 0) turn = System.Math.Round(turn / (System.Math.PI / 12)) * (System.Math.PI / 12);
                        double c = System.Math.Cos(turn), s = System.Math.Sin(turn);
                        foreach (var p in lineOrig)
                        {
                            double rx = p.X * wallL - cx, ry = p.Y * wallH - cy;
                            // Each point is rotated about the centre in metres, then divided back
                            // into fractions and clamped to 0–1, so a turn that leaves the host
                            // flattens against its edge.
                            curvePts.Add(new Core.Pt2(System.Math.Max(0, System.Math.Min(1, (cx + rx * c - ry * s) / wallL)), System.Math.Max(0, System.Math.Min(1, (cy + rx * s + ry * c) / wallH))));
                        }
                    }
                    Changed(); return;
                }
                if (dragging) { DragTo(e.Location); return; }
                // The cursor shows what a press would do: move for a node, a hand for the line, a
                // cross when adding nodes or placing the point.
                Preview.Cursor = NodeAt(e.Location) >= 0 ? Cursors.SizeAll
                    : (curvePts.Count >= 2 && NearLine(e.Location, 7, -1) ? Cursors.Hand
                    : (addingNodes || UsesPoint() ? Cursors.Cross : Cursors.Default));
            };
            // Every release ends point dragging. A line or node drag reports one last change as it
            // ends, and a freehand stroke finishes its curve.
            Preview.MouseUp += (a, b) =>
            {
                dragging = false;
                if (lineDrag) { lineDrag = false; lineOrig = null; Changed(); }
                if (dragNode >= 0) { dragNode = -1; Changed(); }
                if (drawingCurve && freehandDown) { freehandDown = false; FinishCurve(); }
            };
            // Only the left button counts. In drawing mode a double click finishes the curve;
            // otherwise it inserts a node at the cursor.
            Preview.MouseDoubleClick += (o, e) => { if (e.Button != MouseButtons.Left) return; if (drawingCurve) { FinishCurve(); return; } InsertNode(e.Location); };

            // The dialog works on init.Clone(), or on fresh defaults when init is null, rather
            // than on init itself.
            var start = init != null ? init.Clone() : new Core.FacadeParameters();
            // The offset is kept only when editing an existing facade; any other title starts it
            // at 0.
            if (title != "Edit facade") start.Offset = 0;
            // Loading is cleared before LoadP, so from here on any control change LoadP makes
            // passes the Loading guards and reaches its handler, unless syncing is set.
            Loading = false;
            LoadP(start);
            // MatchStyle receives the original init, which can be null, not the adjusted copy.
            MatchStyle(init);
        }

        /// <summary>
        /// -1 means no node is being dragged or selected. MouseUp resets dragNode to -1, and a
        /// click on empty space resets selNode.
        /// </summary>
        int dragNode = -1, selNode = -1;
        /// <summary>
        /// An empty patImg means no pattern picture. "Remove it" sets it to "", and "Use the same
        /// picture" checks its length.
        /// </summary>
        string patImg = "", shpImg = "", shpPts = "";
        /// <summary>
        /// Attached to the preview in the constructor; it is enabled only while OnMass3D is true.
        /// </summary>
        readonly Orbit orbit3 = new Orbit();
        readonly object layLock = new object();
    }
}
