/*
 * Collects the parameters for a lattice or two-layer space frame on picked surfaces, and draws a
 * live preview of the result. The constructor builds nine sections of inputs and then calls LoadP.
 * Every later input change runs OnChanged, which stores a fresh Read snapshot in padP; the
 * closing-line pad reads that snapshot. Draw asks SpaceFrameModel for a graph of vertex ids with
 * UV coordinates and lifts, then maps it onto each surface sample, or onto a flat grid when there
 * are none. It then renders the members, the panels, the lower layer, a section inset and the
 * closing curves. Built-in presets sit in a static table, and user presets go to a tab-separated
 * file; both load through LoadP under the Loading flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Space frame on surfaces — shell grid, two layers, MERO nodes, glazing panels,
    /// a driven pattern and presets.</summary>
    public class SpaceFrameDialog : DialogBase
    {
        /// <summary>
        /// Filled only by OnAccept, as a fresh Read of the inputs; SetSurfaces also updates its
        /// Faces once it exists.
        /// </summary>
        public SpaceFrameParameters Result;
        /// <summary>
        /// The starting parameters, never null after the constructor; its Faces list is reused by
        /// every Read and by every preset load, so a surface selection survives changes to the
        /// other inputs.
        /// </summary>
        private readonly SpaceFrameParameters basis;
        /// <summary>
        /// Number of picked surfaces; it chooses the status text and gates CanBuildLive.
        /// </summary>
        private int surfaces;
        /// <summary>
        /// Surface samples that the preview maps the grid onto; when null or empty, Draw falls back
        /// to a flat rectangle.
        /// </summary>
        private List<SurfaceSample> samples;
        /// <summary>
        /// Set to true by the select bar just before the dialog closes with DialogResult.Yes, so
        /// the caller can tell a pick request from a normal accept; SetSurfaces sets it back to
        /// false.
        /// </summary>
        public bool PickRequested;

        private ComboBox cPreset, cPattern, cMotif, cProfile, cFrame, cNode, cPanel;
        private NumericUpDown nU, nV, nSize, nW, nD, nOff, nEdge, nNodeR, nPanelT, nDepth, nView;
        private CheckBox chkNodes, chkPanels, chkDouble;
        private ComboBox cDrive;
        private CheckBox chkVDepth, chkVMembers, chkVNodes, chkVPanels, chkPShrink, chkPInv;
        /// <summary>
        /// Inputs of the driven pattern: the low and high percentages, the share of cells with a
        /// panel, the point along U and V with its reach, the direction, the frequency and the
        /// seed; OnChanged shows each one only for the drive indexes and features that use it.
        /// </summary>
        private NumericUpDown nLow, nHigh, nShare, nAU, nAV, nAR, nPAng, nPFreq, nPSeed;
        /// <summary>
        /// Editor card for the lines that close the grid; its pad reads the grid size and field
        /// from padP.
        /// </summary>
        private ClosingLinesEditor closing;
        /// <summary>
        /// Snapshot of the inputs taken on each change; it stays null until the first OnChanged, so
        /// the pad callbacks fall back to basis.
        /// </summary>
        private SpaceFrameParameters padP;
        /// <summary>
        /// Closing curves mapped into 3D; Draw rebuilds them each pass and DrawFrame paints them
        /// last.
        /// </summary>
        private List<List<P3>> frameLines;

        // ---- Presets are starting points; saved presets live next to them ----
        private static readonly Dictionary<string, SpaceFrameParameters> Presets = new Dictionary<string, SpaceFrameParameters>
        {
            { "MERO space frame (double layer, ball nodes)",
              P(SpaceFramePattern.SquareGrid, 16, 10, MemberProfile.Pipe, 45, true, 110, false, true, 1500,
                "Pelvatra - White Composite", "Pelvatra - Stainless Steel", "Pelvatra - Glass") },
            { "Glass diamond grid shell",
              P(SpaceFramePattern.DiamondGrid, 24, 12, MemberProfile.Rectangular, 40, true, 70, true, false, 900,
                "Pelvatra - Charcoal Metal", "Pelvatra - Charcoal Metal", "Pelvatra - Glass", 60, 160, 1.6) },
            { "Triangulated glass roof",
              P(SpaceFramePattern.Triangular, 20, 12, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - Glass", 60, 180, 1.8) },
            { "Kagome lattice canopy",
              P(SpaceFramePattern.Kagome, 24, 12, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - Tinted Glass", 80, 220, 1.5) },
            { "Honeycomb timber gridshell",
              P(SpaceFramePattern.Hexagonal, 30, 12, MemberProfile.Rectangular, 60, false, 80, false, false, 900,
                "Pelvatra - Warm Timber", "Pelvatra - Bronze", "Pelvatra - Glass", 120, 300, 1.4) },
            { "Lamella timber roof",
              P(SpaceFramePattern.Lamella, 28, 12, MemberProfile.Rectangular, 60, false, 80, false, false, 900,
                "Pelvatra - Warm Timber", "Pelvatra - Bronze", "Pelvatra - Glass", 140, 360, 1.5) },
            { "Schwedler steel shell",
              P(SpaceFramePattern.DiamondWithRings, 24, 10, MemberProfile.Pipe, 60, true, 120, false, false, 900,
                "Pelvatra - Galvanised Steel", "Pelvatra - Charcoal Metal", "Pelvatra - Glass") },
            { "Cross-braced deep truss",
              P(SpaceFramePattern.CrossBraced, 12, 6, MemberProfile.Pipe, 55, true, 130, false, true, 2000,
                "Pelvatra - Charcoal Metal", "Pelvatra - Charcoal Metal", "Pelvatra - Glass") },
            { "Herringbone glass canopy",
              P(SpaceFramePattern.Herringbone, 20, 10, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                "Pelvatra - Stainless Steel", "Pelvatra - Stainless Steel", "Pelvatra - Tinted Glass", 60, 160, 1.6) },

            { "ETFE cushion grid (box)",
              P(SpaceFramePattern.SquareGrid, 14, 8, MemberProfile.Box, 70, true, 100, true, false, 900,
                "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - Polycarbonate", 120, 250, 1.6) },
            { "Diagrid double layer (stadium)",
              P(SpaceFramePattern.DiamondGrid, 20, 10, MemberProfile.Pipe, 50, true, 120, true, true, 1800,
                "Pelvatra - White Composite", "Pelvatra - Stainless Steel", "Pelvatra - Polycarbonate") },
            { "Triangular double layer (airport)",
              P(SpaceFramePattern.Triangular, 18, 9, MemberProfile.Pipe, 45, true, 110, false, true, 1600,
                "Pelvatra - Champagne Aluminium", "Pelvatra - Stainless Steel", "Pelvatra - Glass") },

            { "Parametric · deeper at mid-span (bending)",
              V(P(SpaceFramePattern.SquareGrid, 18, 12, MemberProfile.Pipe, 45, true, 110, false, true, 1500,
                  "Pelvatra - White Composite", "Pelvatra - Stainless Steel", "Pelvatra - Glass"),
                  1, true, true, false, false, 55, 170) },
            { "Parametric · heavier at the supports (shear)",
              V(P(SpaceFramePattern.Triangular, 18, 10, MemberProfile.Pipe, 45, true, 110, false, true, 1400,
                  "Pelvatra - Galvanised Steel", "Pelvatra - Charcoal Metal", "Pelvatra - Glass"),
                  2, false, true, true, false, 70, 190) },
            { "Parametric · attractor nodes and members",
              V(P(SpaceFramePattern.DiamondGrid, 22, 12, MemberProfile.Pipe, 40, true, 120, false, true, 1300,
                  "Pelvatra - White Composite", "Pelvatra - Bronze", "Pelvatra - Glass"),
                  3, true, true, true, false, 60, 180) },
            { "Parametric · glass where the light falls (noise)",
              V(P(SpaceFramePattern.Triangular, 22, 12, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                  "Pelvatra - Charcoal Metal", "Pelvatra - Charcoal Metal", "Pelvatra - Glass", 60, 160, 1.6),
                  7, false, false, false, true, 100, 100, 55) },
            { "Parametric · waves of depth (long span)",
              V(P(SpaceFramePattern.SquareGrid, 24, 10, MemberProfile.Pipe, 45, true, 110, false, true, 1400,
                  "Pelvatra - Champagne Aluminium", "Pelvatra - Stainless Steel", "Pelvatra - Glass"),
                  5, true, false, true, false, 50, 160) },

            { "Organic · Voronoi struts (gold lattice)",
              M(V(P(SpaceFramePattern.Library, 26, 16, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                  "Pelvatra - Brass", "Pelvatra - Brass", "Pelvatra - Fair-faced Concrete", 90, 160, 1.2),
                  3, false, true, false, false, 60, 170), "Voronoi cells (organic struts)") },

            { "Organic · Voronoi, dense at the point",
              M(V(P(SpaceFramePattern.Library, 28, 18, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                  "Pelvatra - Brass", "Pelvatra - Brass", "Pelvatra - Fair-faced Concrete", 80, 160, 1.2),
                  3, false, true, false, false, 60, 160), "Voronoi cells, density by the field (attractor)") },

            { "Organic · Halftone triangulation (panels shrink to dots)",
              S(M(V(P(SpaceFramePattern.Library, 30, 18, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                  "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - Charcoal Metal", 50, 120, 1.2),
                  3, false, false, false, false, 10, 100), "Organic triangulation (relaxed)")) },
            { "Organic · Halftone triangulation, dense at the point",
              S(M(V(P(SpaceFramePattern.Library, 30, 18, MemberProfile.Rectangular, 40, false, 80, true, false, 900,
                  "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - Charcoal Metal", 50, 120, 1.2),
                  3, false, false, false, false, 10, 100), "Organic triangulation, density by the field (attractor)")) },

            { "Folded · Al Bahar mashrabiya (triangles open to the sun)",
              M(V(P(SpaceFramePattern.Library, 20, 12, MemberProfile.Rectangular, 40, true, 70, true, false, 700,
                  "Pelvatra - Champagne Aluminium", "Pelvatra - Stainless Steel", "Pelvatra - PTFE Membrane", 60, 120, 1.2),
                  3, true, false, false, false, 10, 100), "Folded triangles (Al Bahar mashrabiya)") },

            { "Folded · Pyramids on squares (relief ceiling)",
              M(V(P(SpaceFramePattern.Library, 18, 12, MemberProfile.Rectangular, 40, false, 70, true, false, 500,
                  "Pelvatra - White Composite", "Pelvatra - White Composite", "Pelvatra - White Composite", 50, 100, 1.2),
                  5, true, false, false, false, 30, 100), "Pyramids on squares") }
        };

        /// <summary>
        /// Builds one preset from positional values; the three trailing optional values become
        /// Width, Depth and EdgeFactor, and any property not named here keeps the default from
        /// SpaceFrameParameters.
        /// </summary>
        static SpaceFrameParameters P(SpaceFramePattern pat, int u, int v, MemberProfile pr, double size,
            bool nodes, double nodeR, bool panels, bool dbl, double depth,
            string frame = "Pelvatra - White Composite", string node = "Pelvatra - Charcoal Metal",
            string panel = "Pelvatra - Glass", double w = 120, double d = 250, double edge = 1)
        {
            return new SpaceFrameParameters
            {
                Pattern = pat, U = u, V = v, Profile = pr, MemberSize = size,
                Nodes = nodes, NodeRadius = nodeR, Panels = panels, DoubleLayer = dbl, LayerDepth = depth,
                FrameMaterial = frame, NodeMaterial = node, PanelMaterial = panel,
                Width = w, Depth = d, EdgeFactor = edge
            };
        }

        /// <summary>A preset whose grid is shaped after creation by the lattice library.</summary>
        static SpaceFrameParameters M(SpaceFrameParameters p, String motif)
        {
            // Forces the Library pattern, so the motif index below is the one the lattice library
            // uses.
            p.Pattern = SpaceFramePattern.Library;
            // FindIndex returns -1 when no motif carries that name, and Math.Max turns this into
            // 0, so an unknown name picks the first motif instead of failing.
            p.Motif = Math.Max(0, SpaceFrameMotifs.All.FindIndex(m => m.Name == motif));
            return p;
        }

        /// <summary>
        /// Turns on panel shrinking and sets the attractor point to 62 % along U and 50 % along V,
        /// with a reach of 70 %; it is applied on top of M and V in the halftone presets.
        /// </summary>
        static SpaceFrameParameters S(SpaceFrameParameters p)
        {
            p.ShrinkPanels = true; p.AttU = 62; p.AttV = 50; p.AttR = 70;
            return p;
        }

        /// <summary>
        /// Adds a driven pattern to a preset: the drive index, which of depth, members, nodes and
        /// panels vary, and the low and high percentages; Freq is always set to 1.5, and the panel
        /// share defaults to 50.
        /// </summary>
        static SpaceFrameParameters V(SpaceFrameParameters b, int drive,
            bool depth, bool members, bool nodes, bool panels, double low, double high, double share = 50)
        {
            b.Drive = drive; b.VaryDepth = depth; b.VaryMembers = members; b.VaryNodes = nodes; b.VaryPanels = panels;
            b.LowPct = low; b.HighPct = high; b.PanelShare = share; b.Freq = 1.5;
            return b;
        }

        /// <summary>
        /// Tells the base dialog to show its zoom bar over the preview.
        /// </summary>
        protected override bool ZoomBar { get { return true; } }

        /// <summary>
        /// When the title is exactly "Edit space frame", the accept button reads "Update space
        /// frame" instead of "Generate"; a null title becomes "Space frame".
        /// </summary>
        public SpaceFrameDialog(SpaceFrameParameters init, int surfaceCount, List<MaterialInfo> mats, string title,
            List<SurfaceSample> surfaceSamples = null)
            : base(title ?? "Space frame", "Shell grids and space frames on surfaces · mass, roof, floor, generic model",
                  (title == "Edit space frame" ? "Update space frame" : "Generate"), mats)
        {
            // A null init becomes default parameters, so later code can read basis.Faces and padP
            // ?? basis without null checks.
            basis = init ?? new SpaceFrameParameters();
            surfaces = surfaceCount;
            samples = surfaceSamples;
            // OnAccept runs first so Result holds the current inputs before the dialog closes with
            // Yes for the surface pick.
            SelectBar("Select surfaces", "", delegate { OnAccept(); PickRequested = true; DialogResult = DialogResult.Yes; Close(); });
            UpdateStatus();

            Panel secPreset = Section("1   Start");
            // Item 0 is "Custom"; the handler below ignores it, so choosing it leaves the inputs
            // as they are.
            cPreset = Combo(secPreset, "Preset", PresetNames(), true);
            cPreset.MaxDropDownItems = 20;
            cPattern = Combo(secPreset, "Surface pattern type", SpaceFrameModel.PatternNames, true);
            cMotif = Combo(secPreset, "Lattice motif (library)", SpaceFrameMotifs.Names, true);
            cMotif.MaxDropDownItems = 24;
            Button saveIt = new Button
            {
                Text = "Save as my preset...",
                Width = 292, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.White,
                Margin = new Padding(0, 4, 0, 2)
            };
            saveIt.FlatAppearance.BorderColor = LineC;
            // T returns the section's table; spanning both columns keeps the button under the
            // label and input pairs.
            T(secPreset).Controls.Add(saveIt);
            T(secPreset).SetColumnSpan(saveIt, 2);

            Panel secGrid = Section("2   Grid");
            // The minimum of 2 for U and of 1 for V match the clamps in Draw, GridBackdrop and the
            // snap lists.
            nU = Num(secGrid, "U divisions", 2, 200, 0, 1);
            nV = Num(secGrid, "V divisions", 1, 200, 0, 1);

            Panel secStruct = Section("3   Structure");
            chkDouble = Check(secStruct, "Space frame (double layer)");
            nDepth = Num(secStruct, "Depth between the layers (mm)", 50, 10000, 0, 50);
            nOff = Num(secStruct, "Offset from the surface (mm)", -5000, 5000, 0, 10);
            // One decimal and a step of 0.1; Draw draws boundary members as separate, heavier
            // edges only above 1.05, so a value of 1.0 leaves them as ordinary members.
            nEdge = Num(secStruct, "Edge beams (× member size)", 1, 4, 1, 0.1m);

            Panel secMem = Section("4   Members");
            cProfile = Combo(secMem, "Profile", SpaceFrameModel.ProfileNames, true);
            // Shown for the non-box profiles; OnChanged relabels it as pipe radius or half width.
            nSize = Num(secMem, "Radius / half width (mm)", 5, 2000, 0, 5);
            // Width and depth are shown only for profile index 2; OnChanged hides the single size
            // input in that case.
            nW = Num(secMem, "Width (mm)", 10, 3000, 0, 5);
            nD = Num(secMem, "Depth (mm)", 10, 3000, 0, 5);

            Panel secNodes = Section("5   Nodes");
            chkNodes = Check(secNodes, "MERO nodes (balls at the joints)");
            nNodeR = Num(secNodes, "Node radius (mm)", 10, 3000, 0, 10);

            Panel secPan = Section("6   Panels");
            chkPanels = Check(secPan, "Glazing / panels");
            nPanelT = Num(secPan, "Panel thickness (mm)", 3, 1000, 0, 1);

            Panel secPattern = Section("7   Parametric pattern");
            cDrive = Combo(secPattern, "Driven by", SpaceFrameModel.DriveNames, true);
            chkVDepth = Check(secPattern, "Varies the depth between the layers");
            chkVMembers = Check(secPattern, "Varies the members' size");
            chkVNodes = Check(secPattern, "Varies the nodes' size");
            chkVPanels = Check(secPattern, "Places the panels (where the value is highest)");
            chkPShrink = Check(secPattern, "Shrinks the panels (openings grow where the value is low)");
            // Low and high are percentages of the base size and feed SpaceFrameModel.Scale, with a
            // range of 5 to 400 %.
            nLow = Num(secPattern, "Where the value is low (% of the size)", 5, 400, 0, 5);
            nHigh = Num(secPattern, "Where the value is high (% of the size)", 5, 400, 0, 5);
            // Share of cells that get a panel when panels are driven: a cell keeps its panel when
            // its field value is at least 1 - share/100.
            nShare = Num(secPattern, "Cells with a panel (%)", 0, 100, 0, 5);
            nAU = Num(secPattern, "Point along U (%)", 0, 100, 0, 1);
            nAV = Num(secPattern, "Point along V (%)", 0, 100, 0, 1);
            nAR = Num(secPattern, "Reach (%)", 5, 200, 0, 5);
            nPAng = Num(secPattern, "Direction (°)", -180, 180, 0, 5);
            nPFreq = Num(secPattern, "Frequency (×)", 0.1m, 20, 1, 0.1m);
            nPSeed = Num(secPattern, "Variation (seed)", 0, 9999, 0, 1);
            // The size delegate asks CloseSurface for the extent of the pad and the field delegate
            // colours it by SpaceFrameModel.Field; both read padP when it exists and basis before
            // that.
            closing = ClosingCard("Lines close the grid along them (panels in the cells near a line)",
                Loc.T("along U ↔  ·  along V ↕"),
                delegate {
                    double mu, mv;
                    SpaceFrameModel.CloseSurface(padP ?? basis, out mu, out mv);
                    return new SizeF((float)mu, (float)mv);
                },
                (u, v) => SpaceFrameModel.Field(padP ?? basis, u, v), false);
            closing.Pad.Backdrop = GridBackdrop;
            // Snap positions across the pad: nu + 1 values spaced 1.8 apart, with nu clamped to
            // 2..80 as in Draw; for U = 16 that gives 17 positions from 0 to 28.8.
            closing.Pad.SnapX = () =>
            {
                var p = padP ?? basis; int n = Math.Max(2, Math.Min(80, p.U));
                var q = new double[n + 1]; for (int i = 0; i <= n; i++) q[i] = i * 1.8; return q;
            };
            // The same for V, clamped to 1..60; for V = 10 that gives 11 positions from 0 to 18.
            closing.Pad.SnapY = () =>
            {
                var p = padP ?? basis; int n = Math.Max(1, Math.Min(60, p.V));
                var q = new double[n + 1]; for (int i = 0; i <= n; i++) q[i] = i * 1.8; return q;
            };
            chkPInv = Check(secPattern, "Invert the values");

            Panel secMat = Section("8   Materials");
            cFrame = MaterialCombo(secMat, "Frame material (type parameter)");
            cNode = MaterialCombo(secMat, "Node material (type parameter)");
            cPanel = MaterialCombo(secMat, "Panel material (type parameter)");

            Panel secView = Section("9   View");
            nView = Num(secView, "Preview angle (°)", -180, 180, 0, 5);

            // Loads the chosen preset into every input.
            cPreset.SelectedIndexChanged += delegate
            {
                // Skipped while Loading is set, for example while the save handler refills the
                // list, and for index 0 ("Custom").
                if (Loading || cPreset.SelectedIndex <= 0) return;
                string pname = (string)cPreset.SelectedItem;
                SpaceFrameParameters chosen = null;
                // Built-in presets pass through Serialize and then Deserialize before use, rather
                // than handing the static dictionary entry itself to the Faces assignment and to
                // LoadP below.
                if (Presets.ContainsKey(pname)) chosen = SettingsStore.Deserialize<SpaceFrameParameters>(SettingsStore.Serialize(Presets[pname]));
                else { string payload; if (LoadUser().TryGetValue(pname.Substring(2), out payload)) chosen = SettingsStore.Deserialize<SpaceFrameParameters>(payload); }
                // Keeps the current surface selection, because presets carry no faces; when
                // nothing is found the inputs stay unchanged.
                if (chosen != null) { chosen.Faces = basis.Faces; LoadP(chosen); }
            };
            // Saves the current inputs under a name the user types; the whole file is rewritten
            // each time.
            saveIt.Click += delegate
            {
                string nm = AskName();
                // Cancel or a blank name returns null, and then nothing is saved.
                if (string.IsNullOrEmpty(nm)) return;
                try
                {
                    var list = LoadUser();
                    // The faces are cleared in the snapshot so a saved preset does not carry this
                    // selection to other surfaces.
                    var snap = Read(); snap.Faces = new List<string>();
                    // Saving under an existing name overwrites that entry.
                    list[nm] = SettingsStore.Serialize(snap);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(UserFile));
                    var rows = new List<string>();
                    // One line per preset, name then a tab then the payload; AskName turns tabs in
                    // names into spaces, so the first tab on each line always ends the name.
                    foreach (var kv in list) rows.Add(kv.Key + "\t" + kv.Value);
                    System.IO.File.WriteAllLines(UserFile, rows.ToArray());
                    // Loading is raised while the list is refilled so the selection change does
                    // not reload the preset over the inputs, then set back to its earlier value.
                    bool was = Loading; Loading = true;
                    cPreset.Items.Clear(); cPreset.Items.AddRange(PresetNames());
                    cPreset.SelectedItem = "★ " + nm; Loading = was;
                }
                catch (Exception ex) { MessageBox.Show(this, "The preset could not be saved: " + ex.Message, "Pelvatra"); }
            };

            // Runs last because LoadP writes into every control made above and ends by calling
            // Changed.
            LoadP(basis);
        }

        // ---------------------------------------------------------------- presets

        /// <summary>Presets from the built-in list and from the saved ones.</summary>
        static string[] PresetNames()
        {
            // "Custom" comes first at index 0, then the built-in names in the order the dictionary
            // lists them, then each saved name with a "★ " prefix.
            var names = new List<string> { "Custom" };
            names.AddRange(Presets.Keys);
            // LoadUser reads the file again on every call, so the list shows presets saved in the
            // meantime.
            foreach (string kv in LoadUser().Keys) names.Add("★ " + kv);
            return names.ToArray();
        }

        static string UserFile
        {
            // The preset file sits in a subfolder of the user's ApplicationData folder.
            get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Pelvatra", "spaceframe-presets.txt"); }
        }

        static Dictionary<string, string> LoadUser()
        {
            var list = new Dictionary<string, string>();
            try
            {
                // A missing file simply means there are no user presets.
                if (!System.IO.File.Exists(UserFile)) return list;
                foreach (string line in System.IO.File.ReadAllLines(UserFile))
                {
                    // Lines without a tab, or starting with one (an empty name), are skipped; when
                    // a name repeats, the later line wins.
                    int tab = line.IndexOf('\t');
                    if (tab > 0) list[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            }
            catch { }
            // Any read error is swallowed, so the preset list still opens, without user entries.
            return list;
        }

        /// <summary>
        /// Small modal prompt for a preset name; it returns null on cancel or when the trimmed text
        /// is empty.
        /// </summary>
        string AskName()
        {
            using (Form f = new Form())
            {
                f.Text = "Save preset"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false; f.MaximizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink; f.AutoScaleMode = AutoScaleMode.Dpi;
                f.Font = new Font("Segoe UI", 9); f.ShowInTaskbar = false; Theme.Hook(f);
                TableLayoutPanel outer = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(12), Dock = DockStyle.Fill };
                Label l = new Label { Text = "Name of the preset", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
                TextBox t = new TextBox { Width = 280 };
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
                Button ok = new Button { Text = "Save", DialogResult = DialogResult.OK, AutoSize = true };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                row.Controls.Add(cancel); row.Controls.Add(ok);
                outer.Controls.Add(l); outer.Controls.Add(t); outer.Controls.Add(row);
                f.Controls.Add(outer);
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Shown modally with this dialog as the owner; any result other than OK counts as
                // cancel.
                if (f.ShowDialog(this) != DialogResult.OK) return null;
                // Tabs become spaces so the name cannot split a line of the preset file; for
                // example "  my\tframe " becomes "my frame".
                string name = (t.Text ?? "").Replace("\t", " ").Trim();
                return name.Length == 0 ? null : name;
            }
        }

        // ---------------------------------------------------------------- load/read

        public void SetSurfaces(List<string> faces, List<SurfaceSample> s)
        {
            // The count comes from faces.Count, so faces must not be null; clearing PickRequested
            // marks the pick round as done.
            basis.Faces = faces; surfaces = faces.Count; samples = s; PickRequested = false;
            // Keeps an already accepted Result in step with the new selection.
            if (Result != null) Result.Faces = faces;
            // Changed refreshes the status and redraws the preview on the new surface samples.
            UpdateStatus(); Changed();
        }

        private void UpdateStatus()
        {
            // Passes whether anything is selected as the second argument, together with the text.
            SelectStatus(surfaces > 0 ? surfaces + " surface(s) selected ✓" : "Nothing selected yet: select one or more surfaces", surfaces > 0);
        }

        /// <summary>
        /// A live build is possible only once at least one surface is picked.
        /// </summary>
        protected override bool CanBuildLive() { return surfaces > 0; }

        /// <summary>
        /// Writes every input from p without firing a change per control, then redraws once.
        /// </summary>
        private void LoadP(SpaceFrameParameters p)
        {
            // The earlier Loading value is saved and restored, so a call made while already
            // loading leaves the flag raised.
            bool was = Loading; Loading = true;
            // The enum value is clamped to the last item, in case the list holds fewer entries.
            cPattern.SelectedIndex = Math.Min((int)p.Pattern, cPattern.Items.Count - 1);
            // The motif index is clamped at both ends, so an out-of-range stored value still
            // selects a valid item.
            cMotif.SelectedIndex = Math.Max(0, Math.Min(cMotif.Items.Count - 1, p.Motif));
            cProfile.SelectedIndex = Math.Min((int)p.Profile, cProfile.Items.Count - 1);
            Set(nU, p.U); Set(nV, p.V); Set(nSize, p.MemberSize); Set(nW, p.Width); Set(nD, p.Depth);
            Set(nOff, p.Offset); Set(nEdge, p.EdgeFactor); Set(nNodeR, p.NodeRadius); Set(nPanelT, p.PanelThickness);
            // The preview angle is reset to -45° on every load; it is not stored in the
            // parameters.
            Set(nDepth, p.LayerDepth); Set(nView, -45);
            chkNodes.Checked = p.Nodes; chkPanels.Checked = p.Panels; chkDouble.Checked = p.DoubleLayer;
            // The drive index is clamped to the range of DriveNames.
            cDrive.SelectedIndex = Math.Max(0, Math.Min(SpaceFrameModel.DriveNames.Length - 1, p.Drive));
            chkVDepth.Checked = p.VaryDepth; chkVMembers.Checked = p.VaryMembers; chkVNodes.Checked = p.VaryNodes; chkVPanels.Checked = p.VaryPanels;
            chkPShrink.Checked = p.ShrinkPanels; chkPInv.Checked = p.Invert;
            Set(nLow, p.LowPct); Set(nHigh, p.HighPct); Set(nShare, p.PanelShare);
            Set(nAU, p.AttU); Set(nAV, p.AttV); Set(nAR, p.AttR);
            Set(nPAng, p.DriveAngle); Set(nPFreq, p.Freq); Set(nPSeed, p.Seed);
            SelectMaterial(cFrame, p.FrameMaterial); SelectMaterial(cNode, p.NodeMaterial); SelectMaterial(cPanel, p.PanelMaterial);
            closing.Load(p.CloseOn, p.CloseLines);
            // One Changed after all inputs are set, so OnChanged and the preview see a complete
            // set of parameters.
            Loading = was; Changed();
        }

        /// <summary>
        /// Builds a new parameter object from the controls on every call; Draw, OnChanged, OnAccept
        /// and the save handler each use their own copy.
        /// </summary>
        private SpaceFrameParameters Read()
        {
            return new SpaceFrameParameters
            {
                Pattern = (SpaceFramePattern)Math.Max(0, cPattern.SelectedIndex),
                Motif = Math.Max(0, cMotif.SelectedIndex),
                Profile = (MemberProfile)Math.Max(0, cProfile.SelectedIndex),
                U = (int)nU.Value, V = (int)nV.Value,
                MemberSize = (double)nSize.Value, Width = (double)nW.Value, Depth = (double)nD.Value,
                Offset = (double)nOff.Value, EdgeFactor = (double)nEdge.Value,
                Nodes = chkNodes.Checked, NodeRadius = (double)nNodeR.Value,
                Panels = chkPanels.Checked, PanelThickness = (double)nPanelT.Value,
                DoubleLayer = chkDouble.Checked, LayerDepth = (double)nDepth.Value,
                FrameMaterial = MatName(cFrame), NodeMaterial = MatName(cNode), PanelMaterial = MatName(cPanel),
                Faces = basis.Faces,
                Drive = Math.Max(0, cDrive.SelectedIndex),
                VaryDepth = chkVDepth.Checked, VaryMembers = chkVMembers.Checked,
                VaryNodes = chkVNodes.Checked, VaryPanels = chkVPanels.Checked,
                ShrinkPanels = chkPShrink.Checked,
                LowPct = (double)nLow.Value, HighPct = (double)nHigh.Value,
                PanelShare = (double)nShare.Value,
                AttU = (double)nAU.Value, AttV = (double)nAV.Value, AttR = (double)nAR.Value,
                DriveAngle = (double)nPAng.Value, Freq = (double)nPFreq.Value,
                Seed = (int)nPSeed.Value, Invert = chkPInv.Checked,
                CloseOn = closing.On, CloseLines = closing.Lines
            };
        }

        /// <summary>The grid the lines close: U divisions along, V divisions down.</summary>
        private void GridBackdrop(Graphics g, Func<double, double, PointF> P)
        {
            // Draws the U by V grid behind the closing-line pad, on the same 1.8 pitch and the
            // same clamps as the snap lists.
            var s = padP ?? basis;
            int nu = Math.Max(2, Math.Min(80, s.U)), nv = Math.Max(1, Math.Min(60, s.V));
            using (var pen = new Pen(Color.FromArgb(90, ClosingLinesEditor.LineGold), 1))
            {
                // nu + 1 lines along V and nv + 1 lines along U; for U = 16 and V = 10 that is 17
                // lines of length 18 and 11 lines of length 28.8.
                for (int i = 0; i <= nu; i++) g.DrawLine(pen, P(i * 1.8, 0), P(i * 1.8, nv * 1.8));
                for (int j = 0; j <= nv; j++) g.DrawLine(pen, P(0, j * 1.8), P(nu * 1.8, j * 1.8));
            }
        }

        /// <summary>
        /// The closing editor's state is stored with the dialog state through the base class and
        /// given back to the editor on restore.
        /// </summary>
        protected override string ExtraState() { return closing.State(); }
        protected override void RestoreExtra(string state) { closing.Restore(state); }

        /// <summary>
        /// Runs on each input change: it refreshes the pad and shows only the inputs the current
        /// choices use.
        /// </summary>
        protected override void OnChanged()
        {
            // Order matters: sync the editor, then take the snapshot in padP, then tell the pad
            // its field changed, so it repaints from the new values.
            closing.Sync(); padP = Read(); closing.Pad.FieldChanged();
            // The closing-line card is shown only with panels, since the lines decide which cells
            // get panels.
            ShowCard(closing.Card, chkPanels.Checked);
            // The motif list is shown only when the pattern combo is at index 9.
            Vis(cMotif, cPattern.SelectedIndex == 9);
            Vis(nNodeR, chkNodes.Checked); Vis(cNode, chkNodes.Checked);
            Vis(nPanelT, chkPanels.Checked); Vis(cPanel, chkPanels.Checked);
            Vis(nDepth, chkDouble.Checked);
            // the driven pattern
            int drive = Math.Max(0, cDrive.SelectedIndex); bool on = drive > 0;
            // All six options first follow whether a drive is chosen; the next lines hide the four
            // that also need double layer, nodes or panels.
            foreach (CheckBox c in new[] { chkVDepth, chkVMembers, chkVNodes, chkVPanels, chkPShrink, chkPInv })
                Vis(c, on);
            Vis(chkVDepth, on && chkDouble.Checked);
            Vis(chkVNodes, on && chkNodes.Checked);
            Vis(chkVPanels, on && chkPanels.Checked);
            Vis(chkPShrink, on && chkPanels.Checked);
            // Low and high are shown only when some size really varies: depth with double layer,
            // members, nodes with nodes on, or shrinking with panels; panel placement alone uses
            // the share instead.
            bool range = on && (chkVDepth.Checked && chkDouble.Checked || chkVMembers.Checked
                || chkVNodes.Checked && chkNodes.Checked || chkPShrink.Checked && chkPanels.Checked);
            Vis(nLow, range); Vis(nHigh, range);
            Vis(nShare, on && chkPanels.Checked && chkVPanels.Checked);
            // The point along U and V is shown for drives 3 and 6, the reach only for 3, the
            // direction for 4 and 5, the frequency for 5 to 7, and the seed for 7 and 8.
            Vis(nAU, on && (drive == 3 || drive == 6)); Vis(nAV, on && (drive == 3 || drive == 6));
            Vis(nAR, on && drive == 3);
            Vis(nPAng, on && (drive == 4 || drive == 5));
            Vis(nPFreq, on && (drive == 5 || drive == 6 || drive == 7));
            Vis(nPSeed, on && (drive == 7 || drive == 8));
            // profile → size labels
            bool box = cProfile.SelectedIndex == 2;
            // Profile index 2 swaps the single size for width and depth.
            Vis(nSize, !box); Vis(nW, box); Vis(nD, box);
            // Labels maps each input to its label, so one input can read as pipe radius (index 0)
            // or half width.
            if (!box) Labels[nSize].Text =
                (cProfile.SelectedIndex == 0 ? "Pipe radius (mm)" : "Half width (mm)");
            // The preview angle goes to the base through ViewAngle, and DrawFrame rotates by it.
            ViewAngle = (float)nView.Value;
        }

        /// <summary>
        /// Result is fixed only here, from the current inputs.
        /// </summary>
        protected override void OnAccept() { Result = Read(); }

        // ---------------------------------------------------------------- preview

        /// <summary>The polygon scaled about its centre (k kept between 0.03 and 1).</summary>
        private static List<P3> ShrinkPoly(List<P3> pts, double k)
        {
            // k is clamped to 0.03..1, so a panel never grows and never collapses to a point; for
            // example k = 0 becomes 0.03.
            k = Math.Max(0.03, Math.Min(1, k));
            var centre = new P3(0, 0, 0);
            foreach (P3 s in pts) centre += s;
            // The centre is the average of the vertices; for (0,0), (2,0), (2,2), (0,2) it is
            // (1,1), and k = 0.5 moves (2,2) to (1.5,1.5).
            centre *= 1.0 / pts.Count;
            var shrunk = new List<P3>();
            foreach (P3 s in pts) shrunk.Add(centre + (s - centre) * k);
            return shrunk;
        }

        /// <summary>
        /// Builds the whole preview from a fresh Read: the graph in UV, one 3D copy per surface
        /// map, then colours, closing curves, the frame render, the section inset and the info
        /// text.
        /// </summary>
        protected override void Draw(Graphics g, int w, int h)
        {
            SpaceFrameParameters p = Read();
            // Same clamps as the snap lists and the backdrop: U from 2 to 80 and V from 1 to 60
            // for the preview graph.
            int nu = Math.Max(2, Math.Min(80, p.U)), nv = Math.Max(1, Math.Min(60, p.V));
            SpaceFrameGraph gr = SpaceFrameModel.Graph(p, nu, nv);
            // Without samples the preview uses a single flat map instead.
            List<SurfaceSample> surf = samples != null && samples.Count > 0 ? samples : null;
            var maps = new List<Func<double, double, P3?>>();
            // One map per surface; each delegate holds its own sample, so the graph is drawn once
            // on every surface.
            if (surf != null) foreach (SurfaceSample ss in surf) maps.Add(delegate(double u, double v) { return ss.At(u, v); });
            else maps.Add(delegate(double u, double v) { return new P3(u * nu * 1.8, v * nv * 1.8, 0); });

            var segs = new List<Seg3>(); var edges = new List<Seg3>();
            var segK = new List<float>(); var edgeKs = new List<float>();
            var pans = new List<List<P3>>(); var nodes = new List<P3>(); var nodeKs = new List<float>();
            // UV returns the graph's coordinate pair for a vertex id, with u and v each between 0
            // and 1.
            Func<int, double[]> UV = delegate(int id) { return gr.UV(id); };
            // memK and nodeK give the size multiplier from a field value, or 1 when that size does
            // not vary.
            Func<double, float> memK = delegate(double f) { return (float)(p.VaryMembers ? SpaceFrameModel.Scale(p, f) : 1); };
            Func<double, float> nodeK = delegate(double f) { return (float)(p.VaryNodes ? SpaceFrameModel.Scale(p, f) : 1); };
            foreach (Func<double, double, P3?> map in maps)
            {
                // Maps a vertex onto the surface and, when the vertex has a lift, moves it along
                // the local surface normal; it returns null where the map has no point.
                Func<int, P3?> At = delegate(int id)
                {
                    double[] q = gr.UV(id);
                    P3? s = map(q[0], q[1]);
                    double lift = gr.LiftOf(id);
                    // No lift, or no surface point, means the mapped point is returned unchanged.
                    if (s == null || Math.Abs(lift) < 1e-6) return s;
                    // The normal comes from finite steps of 0.01 in u and v, clamped to 1; at u =
                    // 1 the step is zero, the cross product has length zero, and the normal stays
                    // +Z.
                    P3? a = map(Math.Min(1, q[0] + 0.01), q[1]);
                    P3? b = map(q[0], Math.Min(1, q[1] + 0.01));
                    P3 nrm = new P3(0, 0, 1);
                    if (a != null && b != null)
                    {
                        P3 e1 = a.Value - s.Value, e2 = b.Value - s.Value;
                        // Cross product of the two tangent steps.
                        P3 c = new P3(e1.Y * e2.Z - e1.Z * e2.Y, e1.Z * e2.X - e1.X * e2.Z, e1.X * e2.Y - e1.Y * e2.X);
                        double l = Math.Sqrt(c.X * c.X + c.Y * c.Y + c.Z * c.Z);
                        if (l > 1e-9) nrm = c * (1.0 / l);
                        // Only the flat fallback flips the normal upward; on picked surfaces the
                        // sampled orientation is kept.
                        if (nrm.Z < 0 && surf == null) nrm *= -1;
                    }
                    // The lift is in millimetres and the model is in metres; a lift of 1500 moves
                    // the point 1.5 along the normal.
                    return s.Value + nrm * (lift / 1000.0);
                };

                // ---- the members and their joints ----
                var joints = new HashSet<int>();
                // A member is skipped when either end does not map onto the surface.
                foreach (int[] e in gr.Edges)
                {
                    P3? ea = At(e[0]), eb = At(e[1]);
                    if (ea == null || eb == null) continue;
                    double[] a = UV(e[0]), b2 = UV(e[1]);
                    // The size factor is taken at the UV midpoint of the member.
                    float k = memK(SpaceFrameModel.Field(p, (a[0] + b2[0]) / 2, (a[1] + b2[1]) / 2));
                    var s2 = new Seg3(ea.Value, eb.Value, new P3(0, 0, 1));
                    // Boundary members go to their own list, drawn heavier, only when the edge
                    // factor is above 1.05.
                    if (p.EdgeFactor > 1.05 && SpaceFrameModel.Boundary(gr, e[0], e[1]))
                    { edges.Add(s2); edgeKs.Add(k); }
                    else
                    { segs.Add(s2); segK.Add(k); }
                    // The ends are collected so nodes sit only at vertices that carry at least one
                    // member; the set is new for each map.
                    joints.Add(e[0]); joints.Add(e[1]);
                }
                if (p.Nodes)
                    foreach (int id in joints)
                    {
                        P3? s = At(id);
                        if (s != null) { nodes.Add(s.Value); double[] q = UV(id); nodeKs.Add(nodeK(SpaceFrameModel.Field(p, q[0], q[1]))); }
                    }

                // ---- the panels, and the lower layer under each cell ----
                var girders = new Dictionary<long, List<P3>>(LongKey.Instance);
                // Each panel face gives a glass polygon and, with double layer, a lower node tied
                // to its corners.
                foreach (int[] f in gr.Panels)
                {
                    var poly = new List<P3>();
                    bool okPoly = true;
                    // One unmapped corner drops the whole face, its panel and its lower layer
                    // together.
                    foreach (int id in f) { P3? s = At(id); if (s == null) { okPoly = false; break; } poly.Add(s.Value); }
                    if (!okPoly) continue;
                    double pu = 0, pv = 0;
                    foreach (int id in f) { double[] q = UV(id); pu += q[0]; pv += q[1]; }
                    // The field is taken at the average UV of the corners.
                    double fd = SpaceFrameModel.Field(p, pu / f.Length, pv / f.Length);
                    // A cell gets a panel when panels are on and either the panels are not driven,
                    // or its field is at least 1 - share/100 (a share of 50 needs 0.5 or more), or
                    // a closing line claims it.
                    if (p.Panels && (!p.VaryPanels || p.Drive <= 0 || fd >= 1 - p.PanelShare / 100.0
                        || SpaceFrameModel.ClosedByLine(p, pu / f.Length, pv / f.Length)))
                        pans.Add(p.ShrinkPanels && p.Drive > 0 ? ShrinkPoly(poly, SpaceFrameModel.Scale(p, fd)) : poly);

                    if (p.DoubleLayer)
                    {
                        var So = new P3(0, 0, 0);
                        foreach (P3 s in poly) So += s;
                        So *= 1.0 / poly.Count;
                        P3 N = PolyNormal(poly);
                        // The lower node lies below the face centre along the face normal; a depth
                        // of 1500 mm with a scale of 1 places it 1.5 below.
                        P3 Sq = So - N * ((p.LayerDepth / 1000.0) * (p.VaryDepth ? SpaceFrameModel.Scale(p, fd) : 1));
                        // Diagonals run from the lower node to every corner, all sized by the
                        // cell's field.
                        foreach (P3 s in poly) { segs.Add(new Seg3(Sq, s, N)); segK.Add(memK(fd)); }
                        if (p.Nodes) { nodes.Add(Sq); nodeKs.Add(nodeK(fd)); }

                        int n = f.Length;
                        for (int i = 0; i < n; i++)
                        {
                            int ia = f[i], ib = f[(i + 1) % n];
                            // The key ignores direction: vertices 7 and 3 give 3 * 1000003 + 7, as
                            // do 3 and 7, so both faces that share an edge reach one list.
                            long key = Math.Min(ia, ib) * 1000003L + Math.Max(ia, ib);
                            List<P3> cap;
                            if (!girders.TryGetValue(key, out cap)) cap = girders[key] = new List<P3>();
                            // Every face adds its lower node to each of its edges.
                            cap.Add(Sq);
                        }
                    }
                }
                // An edge shared by exactly two faces gets a bottom chord joining their two lower
                // nodes; an edge of a single face gets none, and chords are not scaled by the
                // field.
                foreach (var cap in girders.Values)
                    if (cap.Count == 2) { segs.Add(new Seg3(cap[0], cap[1], new P3(0, 0, 1))); segK.Add(1); }
            }

            Color line = MatColor(cFrame, Studio.Model);
            Color glass = MatColor(cPanel, Color.FromArgb(150, 190, 200));
            Color node = MatColor(cNode, Color.FromArgb(40, 40, 44));
            // Dark frame colours are blended toward the model colour, and dark node colours toward
            // gold, so they stay visible in the preview.
            if (line.GetBrightness() < 0.45f) line = Blend(line, Studio.Model, 0.6);
            if (node.GetBrightness() < 0.35f) node = Blend(node, Studio.Gold, 0.75);
            // The closing curves, traced over the design they cut.
            frameLines = new List<List<P3>>();
            try
            {
                double cu, cv;
                SpaceFrameModel.CloseSurface(p, out cu, out cv);
                // Curves are drawn only when panels are on, the same rule that shows the closing
                // card.
                if (p.Panels)
                    foreach (List<Pt2> curve in ClosingLinesEditor.Placed(p.CloseOn, p.CloseLines, cu, cv))
                        foreach (Func<double, double, P3?> map in maps)
                        {
                            var line3 = new List<P3>();
                            foreach (Pt2 q in curve)
                            {
                                // Pad coordinates are divided by the surface extent and clamped to
                                // 0..1 before they are mapped.
                                P3? s = map(Math.Max(0, Math.Min(1, q.X / cu)), Math.Max(0, Math.Min(1, q.Y / cv)));
                                if (s != null) line3.Add(s.Value);
                            }
                            // Curves with fewer than two mapped points are dropped.
                            if (line3.Count >= 2) frameLines.Add(line3);
                        }
            }
            catch (Exception ex) { Log.Write("space frame lines: " + ex.Message); }
            // Members, edges, panels and nodes are drawn with their size factors in matching
            // order.
            DrawFrame(g, w, h, segs, edges, pans, nodes, line, glass, node, segK, edgeKs, nodeKs);
            // The section uses only the first map, that is the first surface or the flat grid.
            try { DrawSectionInset(g, w, h, p, gr, maps[0], nu, nv, line, glass, node); }
            catch (Exception ex) { Log.Write("space frame section: " + ex.Message); }
            int count = segs.Count + edges.Count;
            // The info text counts members, including edges, then nodes, panels and surfaces, and
            // adds the 3000 note above that many members.
            Info.Text = "~" + count + " members" + (nodes.Count > 0 ? " · " + nodes.Count + " nodes" : "")
                + (pans.Count > 0 ? " · " + pans.Count + " panels" : "")
                + (surfaces > 0 ? " · " + surfaces + " surface(s)" : " · select surfaces")
                + (count > 3000 ? " · thinned to 3000" : "");
        }

        /// <summary>
        /// Newell's normal of a polygon, turned to point up; a degenerate polygon gives +Z. The
        /// square (0,0,0), (1,0,0), (1,1,0), (0,1,0) sums nz = 2, which becomes (0,0,1).
        /// </summary>
        private static P3 PolyNormal(List<P3> pts)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                P3 a = pts[i], b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            P3 n = new P3(nx, ny, nz);
            if (n.Len < 1e-9) return new P3(0, 0, 1);
            n = n.Unit;
            // An upward normal keeps the lower layer below the upper one whatever the corner
            // order; a vertical face, with Z = 0, keeps its sign.
            if (n.Z < 0) n *= -1;
            return n;
        }

        /// <summary>
        /// Linear blend per channel with t clamped to 0..1, and the result is opaque; for example R
        /// of 50 toward 200 at t = 0.6 gives 140.
        /// </summary>
        private static Color Blend(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>A section along V at mid-U, drawn as an inset: members, panels, the lower layer
        /// and its nodes.</summary>
        private void DrawSectionInset(Graphics g, int w, int h, SpaceFrameParameters p, SpaceFrameGraph gr,
            Func<double, double, P3?> map, int nu, int nv, Color fc, Color pc, Color nc)
        {
            // The length of the surface along V at mid-U.
            double along = 0;
            // The V length at mid-U is the sum of chords between 41 samples; samples that fail to
            // map are skipped, and the next chord bridges the gap.
            P3? prev = null;
            for (int i = 0; i <= 40; i++)
            {
                P3? s = map(0.5, i / 40.0);
                if (s != null && prev != null)
                    along += Math.Sqrt(Math.Pow(s.Value.X - prev.Value.X, 2) + Math.Pow(s.Value.Y - prev.Value.Y, 2) + Math.Pow(s.Value.Z - prev.Value.Z, 2));
                if (s != null) prev = s;
            }
            // Below 0.5 in length no inset is drawn.
            if (along < 0.5) return;
            // The offset and layer depth go from millimetres to metres, with the depth at least
            // 0.05.
            double D = p.Offset / 1000.0, dd = Math.Max(0.05, p.LayerDepth / 1000.0);
            // Rectangular profiles use width and depth; the others use twice MemberSize for both.
            double sz = (p.Profile == MemberProfile.Rectangular ? p.Width : 2 * p.MemberSize) / 1000.0;
            double td = (p.Profile == MemberProfile.Rectangular ? p.Depth : 2 * p.MemberSize) / 1000.0;
            // The window is a third of the length, at least 3 but never more than the length; a
            // length of 12 gives 4, and a length of 2 gives 2.
            var ins = new SectionInset
            {
                Title = Loc.T("SECTION along V at mid-U"), Along = along,
                HostThickness = 0, Window = Math.Min(along, Math.Max(3.0, along / 3)), Accent = Gold
            };
            Func<double, double> sc = delegate(double f)
            { return !p.VaryMembers || p.Drive <= 0 ? 1 : SpaceFrameModel.Scale(p, f); };
            int cnt = 0;
            foreach (int[] e in gr.Edges)
            {
                double[] a = gr.UV(e[0]), b = gr.UV(e[1]);
                // Keeps members that cross or touch u = 0.5: a positive product means both ends
                // lie on the same side, and members with equal u at both ends are skipped.
                if ((a[0] - 0.5) * (b[0] - 0.5) > 0 || Math.Abs(a[0] - b[0]) < 1e-9) continue;
                // t is where the member meets u = 0.5; from u 0.4 to 0.6, t = 0.5, and v and the
                // lift are taken at that point.
                double t = (0.5 - a[0]) / (b[0] - a[0]);
                double y = a[1] + (b[1] - a[1]) * t;
                double l = (gr.LiftOf(e[0]) + (gr.LiftOf(e[1]) - gr.LiftOf(e[0])) * t) / 1000.0;
                double f = SpaceFrameModel.Field(p, 0.5, y), r = sc(f);
                // Each cut member is a box centred at its position along V, widened and deepened
                // by the size factor.
                ins.Items.Add(new SectionInset.Item
                {
                    A0 = y * along - sz * r / 2, A1 = y * along + sz * r / 2,
                    D0 = D + l, D1 = D + l + td * r, Color = fc
                });
                // The loop stops after 401 members, which keeps the inset light on dense grids.
                if (++cnt > 400) break;
            }
            if (p.Panels)
                foreach (int[] f in gr.Panels)
                {
                    // The bounding box of the face in UV.
                    double a0 = double.MaxValue, a1 = double.MinValue, m0 = double.MaxValue, m1 = double.MinValue;
                    double sa = 0, sm = 0;
                    foreach (int id in f)
                    {
                        double[] q = gr.UV(id);
                        a0 = Math.Min(a0, q[0]); a1 = Math.Max(a1, q[0]); m0 = Math.Min(m0, q[1]); m1 = Math.Max(m1, q[1]);
                        sa += q[0]; sm += q[1];
                    }
                    // Only faces whose u range contains 0.5 are cut by the section.
                    if (a0 > 0.5 || a1 < 0.5) continue;
                    double fd = SpaceFrameModel.Field(p, sa / f.Length, sm / f.Length);
                    if (p.VaryPanels && p.Drive > 0 && fd < 1 - p.PanelShare / 100.0) continue;
                    // The same shrink factor and the same 0.03..1 clamp as ShrinkPoly, applied to
                    // the face's extent along V.
                    double k = p.ShrinkPanels && p.Drive > 0 ? Math.Max(0.03, Math.Min(1, SpaceFrameModel.Scale(p, fd))) : 1;
                    double c = (m0 + m1) / 2, rr = (m1 - m0) / 2 * k;
                    ins.Items.Add(new SectionInset.Item
                    {
                        A0 = (c - rr) * along, A1 = (c + rr) * along,
                        D0 = D + td * 0.5, D1 = D + td * 0.5 + Math.Max(0.003, p.PanelThickness / 1000.0),
                        Color = Color.FromArgb(200, pc)
                    });
                    if (p.DoubleLayer)
                    {
                        // The lower layer depth for this face, scaled by the field when depth
                        // varies.
                        double dst = dd * (p.VaryDepth && p.Drive > 0 ? SpaceFrameModel.Scale(p, fd) : 1);
                        // The lower node of the face, drawn as a member-sized box centred under
                        // the face.
                        ins.Items.Add(new SectionInset.Item
                        {
                            A0 = c * along - sz / 2, A1 = c * along + sz / 2,
                            D0 = D - dst - td / 2, D1 = D - dst + td / 2, Color = fc
                        });
                        // Two diagonals, from the face edges at the offset down to the centre of
                        // the lower layer, each drawn as a quadrilateral 0.7 member sizes wide.
                        foreach (double y in new[] { m0, m1 })
                        {
                            var gir = new SectionInset.Item { Color = Color.FromArgb(170, fc), Profile = new List<PointF>() };
                            gir.A0 = Math.Min(y, c) * along; gir.A1 = Math.Max(y, c) * along;
                            gir.D0 = D - dst; gir.D1 = D;
                            float ax = (float)(y * along), axC = (float)(c * along), hh = (float)(sz * 0.35);
                            gir.Profile.Add(new PointF(ax - hh, (float)D));
                            gir.Profile.Add(new PointF(ax + hh, (float)D));
                            gir.Profile.Add(new PointF(axC + hh, (float)(D - dst)));
                            gir.Profile.Add(new PointF(axC - hh, (float)(D - dst)));
                            ins.Items.Add(gir);
                        }
                        if (p.Nodes)
                        {
                            // A node is never drawn smaller than 0.6 member sizes, so it stays
                            // visible against the members.
                            double nrr = Math.Max(p.NodeRadius / 1000.0, sz * 0.6);
                            ins.Items.Add(new SectionInset.Item
                            {
                                A0 = c * along - nrr, A1 = c * along + nrr, D0 = D - dst - nrr, D1 = D - dst + nrr, Color = nc
                            });
                        }
                    }
                }
            // Nothing crossed the section, so no inset is drawn.
            if (ins.Items.Count == 0) return;
            ins.Readings.Add(Loc.T("offset") + " " + SectionInset.Mm(D));
            // The member size is given in whole millimetres, width × depth.
            ins.Readings.Add(Loc.T("member") + " " + Math.Round(sz * 1000) + "×" + Math.Round(td * 1000) + " mm");
            if (p.DoubleLayer) ins.Readings.Add(Loc.T("layer depth") + " " + SectionInset.Mm(dd)
                + (p.VaryDepth && p.Drive > 0 ? " (" + p.LowPct + "–" + p.HighPct + " %)" : ""));
            if (p.Panels) ins.Readings.Add(Loc.T("panel") + " " + SectionInset.Mm(p.PanelThickness / 1000.0));
            ins.Draw(g, w, h);
        }

        /// <summary>Rendering of the lattice at the view angle: glass panels under the members,
        /// shaded by depth, with ball nodes and the closing curves on top.</summary>
        private void DrawFrame(Graphics g, int w, int h, List<Seg3> segs, List<Seg3> edges,
            List<List<P3>> panels, List<P3> nodes, Color line, Color glass, Color node,
            List<float> segK, List<float> edgeKs, List<float> nodeKs)
        {
            // Oblique projection: rotate about Z by the view angle, then screen y = -(Z + 0.35 ×
            // depth along the view).
            double az = ViewAngle * Math.PI / 180;
            double ca = Math.Cos(az), sa = Math.Sin(az);
            Func<P3, PointF> raw = delegate(P3 s)
            { return new PointF((float)(s.X * ca - s.Y * sa), (float)-(s.Z + (s.X * sa + s.Y * ca) * 0.35)); };
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            Action<P3> grow = delegate(P3 s)
            {
                PointF q = raw(s);
                minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
            };
            foreach (Seg3 s in segs) { grow(s.A); grow(s.B); }
            foreach (Seg3 s in edges) { grow(s.A); grow(s.B); }
            // With no members the bounds stay inverted and nothing is drawn, panels and nodes
            // included.
            if (minX > maxX) return;
            float pad = 40;
            // Fits the lattice inside a 40-pixel margin; the 0.001 floor avoids dividing by zero
            // for a flat extent.
            float k = Math.Min((w - 2 * pad) / Math.Max(0.001f, maxX - minX), (h - 2 * pad) / Math.Max(0.001f, maxY - minY));
            // The offsets centre the fitted drawing in the preview.
            float ox = (w - (maxX - minX) * k) / 2 - minX * k, oy = (h - (maxY - minY) * k) / 2 - minY * k;
            // PreviewView.Apply receives k, ox and oy by reference and may change them before P
            // uses them.
            PreviewView.Apply(w, h, ref k, ref ox, ref oy);
            Func<P3, PointF> P = delegate(P3 s) { PointF q = raw(s); return new PointF(q.X * k + ox, q.Y * k + oy); };

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Panels are filled first, at alpha 70, so the members draw over the glass.
            using (var glassB = new SolidBrush(Color.FromArgb(70, glass)))
                foreach (List<P3> poly in panels) { var scr = new PointF[poly.Count]; for (int i = 0; i < poly.Count; i++) scr[i] = P(poly[i]); g.FillPolygon(glassB, scr); }

            // depth range for the shading by distance
            double lo = double.MaxValue, hi = double.MinValue;
            // The depth coordinate, the same term the projection raises by 0.35.
            Func<P3, double> along = delegate(P3 s) { return s.X * sa + s.Y * ca; };
            foreach (Seg3 s in segs) { double d2 = (along(s.A) + along(s.B)) / 2; lo = Math.Min(lo, d2); hi = Math.Max(hi, d2); }
            // Members fade with depth so overlapping ones stay readable.
            var pens = new Dictionary<int, Pen>();
            // Pens are cached by shade (0..5) and width step; shade 3 with factor 1.5 gives step
            // 15, key 3015, alpha 201 and width 1.8.
            Func<int, float, Pen> bandPen = delegate(int shade, float kk)
            {
                // The factor is clamped to 0.2..4, so steps run from 2 to 40 and widths from 0.24
                // to 4.8.
                int step = (int)Math.Round(Math.Max(0.2f, Math.Min(4f, kk)) * 10);
                int key = shade * 1000 + step;
                Pen pen;
                if (!pens.TryGetValue(key, out pen))
                    pens[key] = pen = new Pen(Color.FromArgb(120 + 135 * shade / 5, line), 1.2f * step / 10f)
                        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                return pen;
            };
            try
            {
                for (int i = 0; i < segs.Count; i++)
                {
                    double d2 = (along(segs[i].A) + along(segs[i].B)) / 2;
                    // Depth maps to 0..1 over the range of member depths, and then to shades 0..5;
                    // equal depths give full opacity.
                    double t = hi > lo ? (d2 - lo) / (hi - lo) : 1;
                    g.DrawLine(bandPen((int)Math.Round(t * 5), segK != null && i < segK.Count ? segK[i] : 1), P(segs[i].A), P(segs[i].B));
                }
                for (int i = 0; i < edges.Count; i++)
                    g.DrawLine(bandPen(5, 2.2f * (edgeKs != null && i < edgeKs.Count ? edgeKs[i] : 1)), P(edges[i].A), P(edges[i].B));
            }
            finally { foreach (Pen pen in pens.Values) pen.Dispose(); }

            // Nodes are drawn only when there are fewer than 4000.
            if (nodes.Count > 0 && nodes.Count < 4000)
            {
                // The dot grows with the scale but stays within 2.2 to 5 pixels.
                float dot = Math.Max(2.2f, Math.Min(5f, k * 0.12f));
                using (var brush = new SolidBrush(node))
                using (var hi2 = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                    for (int i = 0; i < nodes.Count; i++)
                    { PointF p = P(nodes[i]);
                      // The node factor is clamped to 0.3..3 before it scales the dot.
                      float r = dot * Math.Max(0.3f, Math.Min(3f, nodeKs != null && i < nodeKs.Count ? nodeKs[i] : 1));
                      g.FillEllipse(brush, p.X - r, p.Y - r, 2 * r, 2 * r);
                      // A small white highlight up and to the left makes the dot read as a ball.
                      g.FillEllipse(hi2, p.X - r * 0.45f, p.Y - r * 0.55f, r * 0.6f, r * 0.6f); }
            }
            // the closing curve, gold on the model, over the lattice
            if (frameLines != null)
                using (var halo = new Pen(Color.FromArgb(150, 0, 0, 0), 4.2f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                using (var inkl = new Pen(ClosingLinesEditor.LineGold, 2.4f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    foreach (var line3 in frameLines)
                    {
                        var scr = new PointF[line3.Count];
                        for (int i = 0; i < line3.Count; i++) scr[i] = P(line3[i]);
                        // The dark halo is drawn under the gold line, so curves stay readable over
                        // members and glass.
                        g.DrawLines(halo, scr); g.DrawLines(inkl, scr);
                    }
        }
    }
}
