/*
 * Turns a floor plan (picture, PDF page or DWG/DXF file) into a PlanBuild inside a Revit dialog.
 * It loads and resamples the sheet and sends it, with a pixel grid, to the cloud reader. It then
 * refines that reading with close-up reads on background threads, and lets the user correct walls,
 * stairs and furniture on a preview before accepting. The sheet is kept twice: plan is the
 * read-size picture whose pixels every reading coordinate refers to, and hiRes is a larger copy
 * that close-ups are cut from. A reading becomes a build through Scale, which picks metres per
 * plan pixel from one of five modes, and Rebuild, which reapplies per-wall overrides and refreshes
 * lists and drawing. Edits go to the reading's own objects and are followed by Rebuild; OnAccept
 * hands the build and a settings snapshot to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Built on DialogBase, which supplies the section and control helpers, Preview, Info, Loading,
    /// the view zoom and pan, and the OnChanged, Draw, OnGo and OnAccept hooks overridden here.
    /// </summary>
    public class PlanTo3DDialog : DialogBase
    {
        /// <summary>
        /// Set only in OnAccept, to the build on screen when the user confirmed; null until then.
        /// </summary>
        public PlanBuild Result;
        /// <summary>
        /// Replaced by a fresh snapshot from Current in OnAccept; the default instance is what a
        /// caller sees before that.
        /// </summary>
        public PlanSettings Settings = new PlanSettings();
        /// <summary>
        /// First entry of the wall, door and window type lists, and the fallback Current uses when
        /// nothing is selected, so callers compare against this exact text.
        /// </summary>
        public const string Auto = "Auto (nearest size)";

        protected override bool WidePreview { get { return true; } }
        /// <summary>
        /// True once a sheet is loaded, whether or not it has been read yet.
        /// </summary>
        protected override bool HasDroppedContent { get { return plan != null; } }
        protected override string DropText { get { return "Drop the plan to open it"; } }

        private readonly PlanChoices ch;
        /// <summary>
        /// The sheet at read size. Its pixels are the coordinate system of every PlanReading, of
        /// the grid sent to the AI and of the preview; it is replaced and disposed on each load.
        /// </summary>
        private Bitmap plan;
        /// <summary>
        /// The same sheet capped at 3400 px on its longer side (never enlarged), used only as the
        /// source of close-up crops in Detail.
        /// </summary>
        private Bitmap hiRes;
        private string file = "";
        /// <summary>
        /// Page last loaded from a PDF, so OnChanged reloads only when the page number really
        /// changes.
        /// </summary>
        private int lastPage = 1;

        private Label lblFile, lblScale, lblSub;
        private NumericUpDown nPage, nWidth, nHeight, nDoorH, nWinH, nSill, nBoundH, nParaH, nSelH, nStairH;
        private ComboBox cScale, cLevel, cExt, cInt, cGlass, cFloor, cFloorMode, cFurnAs, cDoor, cWin, cMat, cView, cSelKind, cStairAs, cFurnType;
        private CheckBox chkFloor, chkRooms, chkFurn, chkSizes, chkStairs, chkCheck, chkTrees;
        private ListBox lstWalls, lstStairs;
        private Panel rowWallBtns, rowStairBtns, rowFurnBtns;
        private Label lblFurnSel, lblStairNote;

        // What is being edited.
        private PlanReading reading;
        /// <summary>
        /// The reading turned into metres by Rebuild; its Walls, Stairs and Furniture are drawn and
        /// hit-tested, while StairSource and FurnitureSource point back into the reading so edits
        /// survive the next Rebuild.
        /// </summary>
        private PlanBuild build;
        /// <summary>
        /// Holds an object from build.FurnitureSource, the reading's own piece, so changes made to
        /// it persist across rebuilds.
        /// </summary>
        private PlanFurniture selFurn;
        /// <summary>
        /// Manual wall heights keyed by index in build.Walls; reapplied after every Rebuild while
        /// the wall count stays the same, cleared when it changes.
        /// </summary>
        private readonly Dictionary<int, double> wallH = new Dictionary<int, double>();
        /// <summary>
        /// Manual wall kinds, keyed and kept the same way as wallH.
        /// </summary>
        private readonly Dictionary<int, string> wallKind = new Dictionary<int, string>();
        /// <summary>
        /// busy is true while a read runs on its worker thread and blocks new reads and drops;
        /// syncing is raised while code changes list selections, so their SelectedIndexChanged
        /// handlers do nothing.
        /// </summary>
        private bool busy, syncing;
        /// <summary>
        /// Wall count of the previous Rebuild; -1 forces the overrides to be cleared on the first
        /// build after a read.
        /// </summary>
        private int lastWallCount = -1;
        /// <summary>
        /// The heights last put into nSelH and nStairH by code, so OnChanged can tell a user edit
        /// from a refresh; -1 never equals a control value, as both controls start at 0.1.
        /// </summary>
        private decimal shownSelH = -1, shownStairH = -1;

        // What is on screen: the plan is drawn to fit inside the preview.
        private float vk = 1f, vox, voy;

        // The drawing notes box and the manual scale (1:N, or two points).
        private TextBox tNotes;
        /// <summary>
        /// nScaleN is the N of a 1:N drawing scale (mode 2); nDist is the real length in metres
        /// between the two picked points (mode 3).
        /// </summary>
        private NumericUpDown nScaleN, nDist;
        /// <summary>
        /// Number of identical storeys; Current sends one less as ExtraStoreys, so the default of 1
        /// means none extra.
        /// </summary>
        private NumericUpDown nStoreys;
        private PillButton btnPick;
        private Label lblPaper;
        /// <summary>
        /// Zero when the sheet has no usable print resolution, which makes mode 2 fall through to
        /// other sources in Scale.
        /// </summary>
        private double paperM;                        // metres per pixel, from the sheet's physical size
        /// <summary>
        /// Compared by reference in Scale so AutoScale runs once per new reading; TryDwg clears it
        /// to force a fresh suggestion.
        /// </summary>
        private PlanReading scaleSeen;                // so a new read fills the suggestion
        /// <summary>
        /// ScalePick takes clicks only while this is non-zero; it returns to 0 once a second point
        /// at least 3 px from the first is placed.
        /// </summary>
        private int pickStage;                        // 0 = off, 1 = first point, 2 = second point
        /// <summary>
        /// hasA and hasB say whether pickA and pickB hold a placed point; both points are in plan
        /// pixels, not screen pixels.
        /// </summary>
        private bool hasA, hasB;
        private PointF pickA, pickB;

        // The units to use when an AutoCAD file turns out to be in the wrong ones.
        private ComboBox cDwgUnits;
        /// <summary>
        /// Zero for any file that is not DWG/DXF; a non-zero value makes mode 4 usable and shows
        /// the unit chooser.
        /// </summary>
        private double dwgM;                          // metres per picture pixel, from the file itself
        private double dwgW, dwgD;                    // the building's size in metres, from the file
        /// <summary>
        /// Kinds and KindNames are parallel: the index picked in cSelKind is the index into Kinds,
        /// and KindName maps a kind back to its display name.
        /// </summary>
        private static readonly string[] Kinds = { "exterior", "interior", "boundary", "parapet", "glass" };
        private static readonly string[] KindNames = { "Exterior wall", "Interior wall", "Site / garden wall", "Parapet (low wall)", "Glass (curtain wall)" };
        /// <summary>
        /// The first two scale modes, indices 0 and 1; PlanExtras appends modes 2 to 4, and Scale,
        /// ScaleUi and AutoScale all rely on this order.
        /// </summary>
        private static readonly string[] ScaleModes = { "The dimension written on the plan", "The overall width I type" };

        /// <summary>
        /// The type names the AI may assign and the user may pick, in the same order as cFurnType;
        /// CheckFurniture rejects any type not listed, and the last entry is the fallback for an
        /// unknown type.
        /// </summary>
        public static readonly string[] FurnitureTypes = { "sofa", "armchair", "bed_double", "bed_single", "crib", "nightstand",
            "wardrobe", "dresser", "dining_table", "chair", "coffee_table", "side_table", "desk", "office_chair", "bar_stool",
            "tv_unit", "tv", "bookshelf", "kitchen_counter", "kitchen_island", "kitchen_sink", "stove", "oven", "fridge",
            "dishwasher", "washing_machine", "toilet", "bidet", "washbasin", "bathtub", "jacuzzi", "shower", "plant", "tree", "rug",
            "piano", "fireplace", "car", "other" };

        /// <summary>
        /// Builds the nine sections top to bottom. PlanExtras runs after all of them because it
        /// appends scale modes to cScale and adds controls to sections 2 and 3, which must already
        /// exist.
        /// </summary>
        public PlanTo3DDialog(PlanChoices choices, List<MaterialInfo> mats)
            : base("Plan to 3D", "Attach a furnished floor plan (image, PDF or AutoCAD DWG) · Pelvatra AI reads walls, doors, windows, rooms and furniture · one click builds it in Revit", "Build in Revit", mats)
        {
            ch = choices;
            Panel a = Section("1 · Plan");
            Button(a, "Choose image, PDF or DWG...", Pick, false);
            lblFile = Note(a, "No plan yet - choose or drag it here (PNG, JPG, PDF, DWG, DXF). One floor, as large and clean as possible.", 34);
            // Shown only for PDFs; a change of page reloads the sheet from OnChanged.
            nPage = Num(a, "PDF page", 1, 200, 0, 1);
            tNotes = TextArea(a, "Notes for Pelvatra AI (optional, e.g. 'ground floor, villa, walls 20 cm')", 46);
            // Only this dialog's own read honours the box; ReadForAi checks furniture whenever any
            // was read.
            chkCheck = Check(a, "Check every furniture piece again, one by one (more accurate)"); chkCheck.Checked = true;
            Button(a, "Read the plan", Read, true);

            Panel s2 = Section("2 · Scale");
            cScale = Combo(s2, "Scale from", ScaleModes, true);
            // Defaults to 15 m; used by modes 0 and 1, and overwritten by the built width after
            // each Rebuild in mode 0.
            nWidth = Num(s2, "Overall width of the walls (m)", 1, 500, 2, 0.1M); Set(nWidth, 15);
            lblScale = Note(s2, "", 46);

            Panel s = Section("3 · Walls and floor");
            cLevel = Combo(s, "Level", ch.Levels.ToArray(), true);
            nHeight = Num(s, "Wall height (m)", 2, 12, 2, 0.1M); Set(nHeight, 3);
            List<string> t = new List<string> { Auto }; t.AddRange(ch.WallTypes);
            cExt = Combo(s, "Exterior walls", t.ToArray(), true);
            cInt = Combo(s, "Interior walls", t.ToArray(), true);
            // With no curtain wall types a placeholder keeps the list non-empty, and its text is
            // what reaches GlassWall in the settings.
            List<string> g = new List<string>(ch.CurtainTypes);
            if (g.Count == 0) g.Add("(no curtain wall type - glass as thin walls)");
            cGlass = Combo(s, "Glass walls (curtain wall type)", g.ToArray(), true);
            nBoundH = Num(s, "Site / garden walls height (m)", 0.3M, 6, 2, 0.1M); Set(nBoundH, 2);
            nParaH = Num(s, "Parapets height (m)", 0.3M, 2, 2, 0.05M); Set(nParaH, 1.10);
            chkFloor = Check(s, "Floors (courtyards, gardens and shafts left open)"); chkFloor.Checked = true;
            // The index chosen here is sent as FloorMode (0 room floors, 1 one slab, 2 both).
            cFloorMode = Combo(s, "Floors", new[]
            {
                "A floor in each room (follows the walls exactly)",
                "One slab under the whole building",
                "Both: room floors on a slab"
            }, true);
            List<string> f = new List<string>(ch.FloorTypes);
            if (f.Count == 0) f.Add("(no floor types)");
            cFloor = Combo(s, "Floor type", f.ToArray(), true);
            chkRooms = Check(s, "Rooms with the names on the plan"); chkRooms.Checked = true;

            Panel ew = Section("4 · Each wall");
            Note(ew, "Click walls on the drawing or in the list (Ctrl / Shift for more), then set their height or kind.", 34);
            lstWalls = AddRow(ew, new ListBox { SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 8.5f) }, 150);
            // Ignored while syncing, so code that refills or reselects the list does not redraw
            // for each change.
            lstWalls.SelectedIndexChanged += delegate { if (syncing) return; ShowSelection(); Redraw(); };
            nSelH = Num(ew, "Height of the selected walls (m)", 0.1M, 30, 2, 0.05M); Set(nSelH, 3);
            cSelKind = Combo(ew, "Kind of the selected walls", KindNames, true);
            // Default height drops each selected wall's override and sets its Height to NaN, which
            // FillWalls shows without the star; Select all selects every row with syncing raised,
            // then refreshes once.
            rowWallBtns = TwoButtons(ew, "Default height",
                delegate { foreach (int i in lstWalls.SelectedIndices) { wallH.Remove(i); if (build != null) build.Walls[i].Height = double.NaN; }
                    ShowSelection(); FillWalls(); Redraw(); }, "Select all",
                delegate { syncing = true; for (int i = 0; i < lstWalls.Items.Count; i++) lstWalls.SetSelected(i, true);
                    syncing = false; ShowSelection(); Redraw(); });

            Panel st = Section("5 · Stairs");
            lblStairNote = Note(st, "Read the plan: every stair is listed here. Choose one, then set its height.", 34);
            lstStairs = AddRow(st, new ListBox { SelectionMode = SelectionMode.One, IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 8.5f) }, 84);
            lstStairs.SelectedIndexChanged += delegate { if (syncing) return; ShowSelection(); Redraw(); };
            nStairH = Num(st, "Height of the selected stair (m)", 0.1M, 12, 2, 0.05M); Set(nStairH, 3);
            // Both buttons change the selected stair's source object through EditStair, which
            // rebuilds afterwards; Delete marks the stair as Deleted rather than removing it from
            // the reading.
            rowStairBtns = TwoButtons(st, "Reverse up / down", delegate { EditStair(delegate (PlanStair q) { q.Reverse = !q.Reverse; }); },
                "Delete stair", delegate { EditStair(delegate (PlanStair q) { q.Deleted = true; }); });
            chkStairs = Check(st, "Build the stairs"); chkStairs.Checked = true;
            // Index 0 becomes RevitStairs in the settings.
            cStairAs = Combo(st, "Stairs as", new[] { "Revit stairs (editable, to the level above)", "Generic Model (steps)" }, true);

            Panel d = Section("6 · Doors and windows");
            List<string> dd = new List<string> { Auto }; dd.AddRange(ch.DoorTypes);
            List<string> ww = new List<string> { Auto }; ww.AddRange(ch.WindowTypes);
            cDoor = Combo(d, "Door family", dd.ToArray(), true);
            cWin = Combo(d, "Window family", ww.ToArray(), true);
            chkSizes = Check(d, "Make a type for each width on the plan"); chkSizes.Checked = true;
            nDoorH = Num(d, "Door height (m)", 1.8M, 4, 2, 0.05M); Set(nDoorH, 2.1);
            nWinH = Num(d, "Window height (m)", 0.3M, 4, 2, 0.05M); Set(nWinH, 1.4);
            nSill = Num(d, "Window sill height (m)", 0, 3, 2, 0.05M); Set(nSill, 0.9);

            Panel fu = Section("7 · Furniture");
            chkFurn = Check(fu, "Furniture (sofas, beds, tables, chairs, kitchen, bathroom, plants, trees)"); chkFurn.Checked = true;
            // Index 0 becomes FurnitureFamilies in the settings.
            cFurnAs = Combo(fu, "Furniture as", new[] { "Families (Furniture, Casework, Plumbing... - swap them in Revit)", "Generic Models (faster)" }, true);
            chkTrees = Check(fu, "Trees and plants from Revit's planting (Massing & Site)"); chkTrees.Checked = true;
            cMat = MaterialCombo(fu, "Wood and fabric material (By Category = realistic colours)");
            lblFurnSel = Note(fu, "Click a piece on the drawing to change its type, turn or delete it.", 34);
            // Display names built from FurnitureTypes in the same order, so cFurnType's index is
            // the index into FurnitureTypes.
            List<string> ft = new List<string>(); foreach (string k in FurnitureTypes) ft.Add(Pretty(k));
            cFurnType = Combo(fu, "Type of the selected piece", ft.ToArray(), true);
            // Turn adds 90° and wraps, so 270 becomes 0.
            rowFurnBtns = TwoButtons(fu, "Turn 90°", delegate { EditFurn(delegate (PlanFurniture q) { q.Facing = (q.Facing + 90) % 360; }); },
                "Delete piece", delegate { EditFurn(delegate (PlanFurniture q) { q.Deleted = true; }); });

            Panel ps = Section("8 · Subscription");
            // Loads the cloud state before the subscription label is first filled.
            PelvatraCloud.Load();
            lblSub = Note(ps, "", 38);
            Button(ps, "Subscription code...", delegate
            {
                // After the account window closes, the label is refreshed with whatever it
                // changed.
                using (AccountWindow w = new AccountWindow(false, false)) w.ShowDialog(this);
                UpdateSub();
            }, false);
            UpdateSub();

            Panel sv = Section("9 · View");
            // Index 1 leaves the sheet out of the preview once a build exists.
            cView = Combo(sv, "Show", new[] { "The plan with what was read on it", "Only what was read" }, true);

            PlanExtras(s2, s);
            // Preview clicks go first to the two-point picker, then to selection; see
            // PreviewClick.
            Preview.MouseDown += PreviewClick; Preview.Cursor = Cursors.Hand;
            // This list has no DWG/DXF; PlanExtras registers a second list that includes them. A
            // drop is ignored while a read runs.
            AcceptDroppedFiles(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp", ".gif", ".pdf" }, delegate (string ff)
            {
                if (busy) return;
                file = ff; LoadPlan();
            });
        }

        /// <summary>
        /// Example: "bed_double" becomes "Bed double"; an empty string is returned as it is.
        /// </summary>
        private static string Pretty(string t) { string s = t.Replace('_', ' '); return s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1); }

        /// <summary>
        /// Two 142 px pill buttons side by side in one 32 px row, each calling its own action.
        /// </summary>
        private Panel TwoButtons(Panel sec, string a, Action ca, string b, Action cb)
        {
            Panel r = new Panel { BackColor = Color.Transparent };
            PillButton p = new PillButton { Text = a, Fill = Color.White, TextColor = Ink, Border = LineC, Location = new Point(0, 0), Size = new Size(142, 30) };
            PillButton q = new PillButton { Text = b, Fill = Color.White, TextColor = Ink, Border = LineC, Location = new Point(150, 0), Size = new Size(142, 30) };
            p.Click += delegate { ca(); }; q.Click += delegate { cb(); };
            r.Controls.Add(p); r.Controls.Add(q);
            return AddRow(sec, r, 32);
        }

        /// <summary>
        /// Four states in order: no cloud configuration, signed in (credits left, never shown below
        /// 0), a stored subscription code (its first 12 characters), or neither. Returns at once if
        /// called before the label exists.
        /// </summary>
        private void UpdateSub()
        {
            if (lblSub == null) return;
            if (!PelvatraCloud.Configured) lblSub.Text = "Pelvatra Cloud is not connected yet.";
            else if (PelvatraCloud.SignedIn)
                lblSub.Text = PelvatraCloud.Email + "\n" + Math.Max(0, PelvatraCloud.Credits - PelvatraCloud.CreditsUsed) + " credits left (60 per plan)";
            else if (string.IsNullOrEmpty(PelvatraCloud.License)) lblSub.Text = "Not signed in - open Account in the Pelvatra tab.";
            else lblSub.Text = "Subscription code " + (PelvatraCloud.License.Length > 12 ? PelvatraCloud.License.Substring(0, 12) + "..." : PelvatraCloud.License);
        }

        private void Pick()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "Plans|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp;*.pdf;*.dwg;*.dxf|All files|*.*";
                d.Title = "Choose the floor plan";
                // Only a confirmed choice replaces file and loads it.
                if (d.ShowDialog(this) == DialogResult.OK) { file = d.FileName; LoadPlan(); }
            }
        }

        /// <summary>
        /// Loads file into plan and hiRes and forgets any reading. DWG/DXF go to TryDwg, which
        /// returns true for them even when they fail, so they never reach the image path. A file
        /// that cannot be opened leaves the previous sheet and shows the message in place of the
        /// file name.
        /// </summary>
        private void LoadPlan()
        {
            if (TryDwg()) return;     // an AutoCAD file is read on its own, with its real size
            if (string.IsNullOrEmpty(file)) return;
            try
            {
                Bitmap b = null;
                if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // PDF pages are rendered by a delegate from the caller; when it is null the
                    // host cannot render PDFs, and the message asks for a PNG.
                    if (ch.RenderPdf == null) throw new InvalidOperationException("PDF pages need Revit 2022 or newer - save the page as a PNG.");
                    Cursor = Cursors.WaitCursor;
                    try { b = ch.RenderPdf(file, (int)nPage.Value); } finally { Cursor = Cursors.Default; }
                    if (b == null) throw new InvalidOperationException("This PDF page could not be read - save it as a PNG and try again.");
                }
                else using (Image im = Image.FromFile(file)) b = new Bitmap(im);

                // The old bitmaps are released only after the new picture has opened.
                if (plan != null) plan.Dispose();
                if (hiRes != null) hiRes.Dispose();

                // The same sheet, resampled, is what is drawn and read at.
                plan = Prepare(b);
                // Must follow the assignment to plan: PaperOf divides by the new plan width, and
                // it also resets the two-point and DWG scale state.
                PaperOf(b);
                // Every opening is cropped out of a straight, high resolution picture, zoomed
                // well past what the AI sees of the whole plan, so the small openings in a
                // wall of hatching can be read one by one too.
                double ks = Math.Min(1.0, 3400d / Math.Max(b.Width, b.Height));
                hiRes = new Bitmap(Math.Max(1, (int)(b.Width * ks)), Math.Max(1, (int)(b.Height * ks)));
                using (Graphics g = Graphics.FromImage(hiRes))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(b, 0, 0, hiRes.Width, hiRes.Height);
                }
                b.Dispose();

                // The old reading is in the old sheet's pixels, so it is dropped with its build.
                reading = null;
                build = null;
                lblFile.Text = Path.GetFileName(file) + "   ·   " + plan.Width + " × " + plan.Height + " px";
                Info.Text = "Click \"Read the plan\".";
                Redraw();
            }
            catch (Exception ex) { lblFile.Text = "Could not open the plan: " + ex.Message; }
        }

        // Everything the AI needs, done on the caller's own thread: the sheet, its two views
        // (a gridded one and a straight high resolution one), the reading, the detail pass
        // and the furniture check. Used by the Plan to 3D screen and by chat.
        public static PlanReading ReadForAi(byte[] image, string notes, Action<string> stage)
        {
            // Decodes the bytes, then makes the same two views as LoadPlan: the read-size sheet
            // for the main read and furniture check, and the hiRes-size copy for close-ups.
            Bitmap b;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(image))
            using (Image im = Image.FromStream(ms)) b = new Bitmap(im);

            Bitmap plan = Prepare(b);
            double ks = Math.Min(1.0, 3400d / Math.Max(b.Width, b.Height));
            Bitmap hi = new Bitmap(Math.Max(1, (int)(b.Width * ks)), Math.Max(1, (int)(b.Height * ks)));
            using (Graphics g = Graphics.FromImage(hi))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(b, 0, 0, hi.Width, hi.Height);
            }
            b.Dispose();
            try
            {
                int pw = plan.Width, ph = plan.Height;
                // The stage callback, when given, is told before each step.
                if (stage != null) stage("Reading the plan: walls, doors, windows, stairs, rooms");
                PlanReading r = PelvatraCloud.PlanTo3D(WithGrid(plan), pw, ph, notes ?? "");
                if (stage != null) stage("Looking closely at every door, window and stair");
                // A failed detail pass or furniture check is only logged, and the reading is
                // returned as it stands.
                try { Detail(r, hi, pw, ph); } catch (Exception e) { Log.Write("plan detail (chat): " + e.Message); }
                if (r.Furniture.Count > 0)
                {
                    if (stage != null) stage("Checking the furniture (" + r.Furniture.Count + ")");
                    try { CheckFurniture(r, plan); } catch (Exception e) { Log.Write("plan furniture (chat): " + e.Message); }
                }
                return r;
            }
            finally { plan.Dispose(); hi.Dispose(); }
        }

        /// <summary>
        /// Resamples to read size: sheets are shrunk so the longer side is at most 1568 px, and
        /// sheets under 900 px are enlarged toward 1100 px, at most doubled. Example: 3000 × 2000
        /// becomes 1568 × 1045; 600 × 400 becomes 1100 × 733; 400 × 300 is only doubled, to 800 ×
        /// 600, because k is capped at 2.
        /// </summary>
        private static Bitmap Prepare(Bitmap src)
        {
            double k = Math.Min(1.0, 1568d / Math.Max(src.Width, src.Height));
            if (Math.Max(src.Width, src.Height) < 900) k = Math.Min(2.0, 1100d / Math.Max(src.Width, src.Height));
            // Math.Max(1, …) keeps a tiny sheet from producing a zero-size bitmap; the white clear
            // makes transparent areas read as paper.
            Bitmap dst = new Bitmap(Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)));
            using (Graphics g = Graphics.FromImage(dst))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, dst.Width, dst.Height);
                return dst;
            }
        }

        // The same sheet, with a faint numbered ruler over it. The AI replies in this
        // sheet's own pixels, so the grid gives it something to measure against.
        private byte[] WithGrid()
        {
            // Uses the current plan; the static form below does the drawing.
            return WithGrid(plan);
        }

        private static byte[] WithGrid(Bitmap plan)
        {
            // Draws on a copy, so plan itself stays unmarked for the preview and later reads.
            using (Bitmap b = new Bitmap(plan))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    using (Pen p = new Pen(Color.FromArgb(70, 230, 40, 40), 1))
                    {
                        using (Font f = new Font("Arial", 9f))
                        {
                            using (SolidBrush w = new SolidBrush(Color.FromArgb(170, 220, 30, 30)))
                            {
                                // A line every 100 px, numbered at both ends, so a ruler is near
                                // any point of the sheet.
                                for (int x = 100; x < b.Width; x += 100)
                                {
                                    g.DrawLine(p, x, 0, x, b.Height);
                                    g.DrawString(x.ToString(), f, w, x + 2, 2);
                                    g.DrawString(x.ToString(), f, w, x + 2, b.Height - 16);
                                }
                                for (int y = 100; y < b.Height; y += 100)
                                {
                                    g.DrawLine(p, 0, y, b.Width, y);
                                    g.DrawString(y.ToString(), f, w, 2, y + 2);
                                    g.DrawString(y.ToString(), f, w, b.Width - 34, y + 2);
                                }
                            }
                        }
                    }
                }
                ImageCodecInfo jpegEnc = null;
                // The last JPEG encoder found is used, to set quality 92; with none found the
                // default JPEG save runs instead.
                foreach (ImageCodecInfo ci in ImageCodecInfo.GetImageEncoders()) if (ci.MimeType == "image/jpeg") jpegEnc = ci;
                using (MemoryStream ms = new MemoryStream())
                {
                    if (jpegEnc != null)
                    {
                        EncoderParameters p = new EncoderParameters(1);
                        p.Param[0] = new EncoderParameter(Encoder.Quality, 92L);
                        b.Save(ms, jpegEnc, p);
                    }
                    else b.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Starts a read. Everything the worker needs is copied or captured on the UI thread first;
        /// the worker then calls the cloud, Detail and CheckFurniture, and the result is applied on
        /// the UI thread through BeginInvoke.
        /// </summary>
        private void Read()
        {
            if (busy) return;
            if (plan == null) { Info.Text = "Choose the plan first."; return; }
            if (!PelvatraCloud.Configured) { Info.Text = "Plan to 3D needs Pelvatra Cloud (cloud.json)."; return; }
            // EnsureAi decides whether a read may go ahead; on refusal only the subscription label
            // is refreshed.
            if (!PelvatraCloud.EnsureAi(this)) { UpdateSub(); return; }
            busy = true; Cursor = Cursors.WaitCursor;
            Info.Text = "Pelvatra AI is reading the plan: walls, glass, doors, windows, stairs, rooms, furniture... (1-3 minutes)";
            // Values captured here so the worker never reads controls.
            byte[] img = WithGrid(); int w = plan.Width, h = plan.Height; string notes = tNotes.Text; bool check = chkCheck.Checked;
            // pic is a private copy for the furniture check, while sheet keeps a reference to the
            // current plan only to compare against when the result returns.
            Bitmap pic = new Bitmap(plan), sheet = plan;         // for the furniture check; the sheet read
            // hi is a copy as well, because a new load disposes hiRes while the worker may still
            // be cropping from it; without hiRes the read-size sheet is used, which makes Detail's
            // ratio o equal 1.
            Bitmap hi = hiRes != null ? new Bitmap(hiRes) : new Bitmap(plan);
            DateTime t0 = DateTime.Now;
            string stage = "reading the plan";
            // A Windows Forms timer ticks on the UI thread, so it may set Info.Text; it shows
            // stage, which the worker overwrites as it moves on.
            System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 1000 };
            tick.Tick += delegate { if (busy)
                {
                    Info.Text = "Pelvatra AI is " + stage + "...  " + (int)(DateTime.Now - t0).TotalSeconds + " s";
                } };
            tick.Start();
            Thread th = SafeThreads.Make(delegate
            {
                PlanReading r = null; string err = null; string warn = null;
                // A failed main read leaves r null and err set; no further step runs, and the
                // error is shown.
                try { r = PelvatraCloud.PlanTo3D(img, w, h, notes); }
                catch (Exception e) { err = e.Message; }
                if (r != null)
                {
                    // Every door, window and stair read again, cropped out of the straight,
                    // high resolution picture.
                    stage = "looking closely at every door, window and stair";
                    try { Detail(r, hi, w, h); } catch (Exception e) { Log.Write("plan detail: " + e.Message); }
                }
                // The worker disposes hi and pic itself once it is done with them.
                hi.Dispose();
                if (r != null && check && r.Furniture.Count > 0)
                {
                    stage = "checking each furniture piece (" + r.Furniture.Count + ")";
                    try { CheckFurniture(r, pic); } catch (Exception e) { warn = e.Message; Log.Write("plan furniture check: " + e.Message); }
                }
                pic.Dispose();
                // Applied on the UI thread; if the window is already gone, BeginInvoke throws and
                // that is swallowed.
                try { BeginInvoke(new Action(delegate
                    {
                        tick.Stop(); tick.Dispose();
                        busy = false; Cursor = Cursors.Default;
                        // A plan chosen meanwhile has other pixels, so this reading is dropped.
                        if (plan != sheet) { Info.Text = "Click \"Read the plan\"."; return; }
                        if (r == null) { Info.Text = "Error: " + err; return; }
                        // A new reading clears the selection and all manual overrides, and
                        // lastWallCount -1 keeps Rebuild from reusing any of them.
                        reading = r; selFurn = null; wallH.Clear(); wallKind.Clear(); lastWallCount = -1;
                        // Mode 0 when a dimension was read, else mode 1; Scale's first call for
                        // this reading may still switch it through AutoScale.
                        if (r.HasScale) cScale.SelectedIndex = 0; else cScale.SelectedIndex = 1;
                        Rebuild(); UpdateSub();
                        if (warn != null) Info.Text += "   ·   furniture check skipped: " + warn;
                    })); } catch { }
            });
            th.IsBackground = true; th.Start();
        }

        /// <summary>
        /// Lays the pieces out as contact sheets of 7 × 7 cells of 200 px, numbered from 1 in the
        /// order of r.Furniture. It sends all sheets with each piece's current type and facing, and
        /// applies the answers by number. Example: 60 pieces make two sheets, 49 pieces in seven
        /// rows and 11 in two rows (1400 × 400 px).
        /// </summary>
        private static void CheckFurniture(PlanReading r, Bitmap pic)
        {
            // Each piece crops its own picture out of the sheet, so the AI LOOKS at it
            // before deciding (a rectangle on paper hides a bed, a table, a hob...).
            List<PlanFurniture> all = r.Furniture;
            List<string> jpgs = new List<string>();
            List<object> batch = new List<object>();
            for (int begin = 0; begin < all.Count; begin += 49)
            {
                if (jpgs.Count >= 4) break;                      // 4 sheets of 49 pieces is the most in one go
                // rows rounds up: n = 11 gives (11 + 6) / 7 = 2.
                int n = Math.Min(49, all.Count - begin);
                int rows = (n + 6) / 7;
                using (Bitmap sheet = new Bitmap(7 * 200, rows * 200))
                {
                    using (Graphics g = Graphics.FromImage(sheet))
                    {
                        using (Pen red = new Pen(Color.FromArgb(220, 230, 30, 30), 2))
                        using (Pen grey = new Pen(Color.FromArgb(160, 160, 160), 1))
                        using (Font fnt = new Font("Arial", 13f, FontStyle.Bold))
                        {
                            g.Clear(Color.White);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            for (int i = 0; i < n; i++)
                            {
                                PlanFurniture f = all[begin + i];
                                int gx = (i % 7) * 200, gy = (i / 7) * 200;
                                // span is in sheet pixels around the piece centre. Example: a 60 ×
                                // 40 px piece gives span 120 and k ≈ 1.67, so the piece fills
                                // about 100 px of its 200 px cell.
                                double span = Math.Max(f.W, f.D) * 1.6 + 24;       // a little around it
                                float k = (float)(200.0 / span);
                                // The source square may run past the sheet edge; the clip keeps
                                // the drawing inside the cell.
                                RectangleF src = new RectangleF((float)(f.X - span / 2), (float)(f.Y - span / 2), (float)span, (float)span);
                                g.SetClip(new Rectangle(gx, gy, 200, 200));
                                g.DrawImage(pic, new RectangleF(gx, gy, 200, 200), src, GraphicsUnit.Pixel);
                                // its rectangle, turned the same way, on top
                                double a = f.Facing * Math.PI / 180.0, ca = Math.Cos(a), sa = Math.Sin(a);
                                PointF[] ring = new PointF[4];
                                int q = 0;
                                foreach (double[] c in new[] { new[] { -f.W / 2, -f.D / 2 }, new[] { f.W / 2, -f.D / 2 },
                                                               new[] { f.W / 2, f.D / 2 }, new[] { -f.W / 2, f.D / 2 } })
                                    ring[q++] = new PointF((float)(gx + 100 + (c[0] * ca - c[1] * sa) * k),
                                                           (float)(gy + 100 - (c[0] * sa + c[1] * ca) * k));
                                g.DrawPolygon(red, ring);
                                g.ResetClip();
                                g.DrawRectangle(grey, gx, gy, 199, 199);
                                int numb = begin + i + 1;
                                string tag = numb.ToString();
                                SizeF sz = g.MeasureString(tag, fnt);
                                g.FillRectangle(Brushes.Yellow, gx + 2, gy + 2, sz.Width, sz.Height);
                                g.DrawString(tag, fnt, Brushes.Black, gx + 2, gy + 2);
                                // The number sent with each piece is its index in r.Furniture plus
                                // one, which is how answers are matched back.
                                batch.Add(MiniJson.Obj("n", begin + i + 1, "type", f.Type, "facing", f.Facing));
                            }
                            jpgs.Add(Convert.ToBase64String(Jpeg(sheet, 88L)));
                        }
                    }
                }
            }
            // Answers that are not objects, or whose number is out of range, are skipped; a piece
            // with no answer keeps its values and stays unchecked.
            foreach (object o in PelvatraCloud.PlanFurniture(jpgs, batch))
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                int n = (int)MiniJson.Num(d, "n", 0) - 1;
                if (n < 0 || n >= all.Count) continue;
                PlanFurniture f = all[n];
                string keep = MiniJson.Str(d, "keep", "true").ToLowerInvariant();
                // Only the text "false" deletes; any other value, or none, keeps the piece.
                if (keep == "false") { f.Deleted = true; continue; }
                string t = MiniJson.Str(d, "type", f.Type);
                // A type outside FurnitureTypes is ignored and the old type stays.
                if (Array.IndexOf(FurnitureTypes, t) >= 0) f.Type = t;
                double fc = MiniJson.Num(d, "facing", double.NaN);
                // Wrapped into 0 to 360: -90 becomes 270 and 450 becomes 90.
                if (!double.IsNaN(fc)) f.Facing = ((fc % 360) + 360) % 360;
                f.Shape = MiniJson.Str(d, "shape", f.Shape);
                int seats = (int)MiniJson.Num(d, "seats", f.Seats);
                // Seat counts outside 1 to 19 are ignored, leaving the previous count.
                if (seats > 0 && seats < 20) f.Seats = seats;
                f.Checked = true;
            }
        }

        /// <summary>
        /// Refines a first reading with close-ups cut from hi, all sent at once on background
        /// threads: four overlapping tiles for openings, and one crop per stair. Each answer comes
        /// back in its crop's own pixels and is mapped to plan pixels through the crop's offset,
        /// its scale ts and the ratio o between hi and plan. After every thread is joined, stairs
        /// are replaced one by one and the openings are merged with the first reading's.
        /// </summary>
        private static void Detail(PlanReading r, Bitmap hi, int pw, int ph)
        {
            // The builder works in the plan's own pixels, so the straight picture is cut into
            // four overlapping tiles, and every crop's position in the whole sheet is kept with it.
            double o = (double)hi.Width / pw;
            List<Thread> ths = new List<Thread>();

            List<PlanOpening>[] tileOps = new List<PlanOpening>[4];
            for (int t = 0; t < 4; t++)
            {
                int ti = t;
                // Each tile is 56 % of hi in each direction, put at the left or right and top or
                // bottom edge by ti % 2 and ti / 2, so neighbouring tiles overlap by 12 % and an
                // opening near the middle lines is seen in two tiles.
                double w2 = hi.Width * 0.56, h2 = hi.Height * 0.56;
                RectangleF crop2 = new RectangleF((float)((ti % 2) * (hi.Width - w2)), (float)((ti / 2) * (hi.Height - h2)), (float)w2, (float)h2);
                double ts2;
                byte[] jpg2 = Crop(hi, crop2, out ts2);
                // The crop's size in the pixels of the picture sent, which is the size the
                // answer's coordinates are read against.
                int cw2 = (int)Math.Round(crop2.Width * ts2), chh2 = (int)Math.Round(crop2.Height * ts2);
                Thread th = SafeThreads.Make(delegate
                {
                    try
                    {
                        PlanReading d = PlanReading.FromJson(PelvatraCloud.PlanDetail(jpg2, cw2, chh2, "openings"), cw2, chh2);
                        List<PlanOpening> mine = new List<PlanOpening>();
                        foreach (PlanOpening q in d.Openings)
                        {
                            // Example: for the right-hand tile of a 3400 px hi (X 1496, ts ≈
                            // 0.824) with o ≈ 2.168, x = 800 in the crop is 800 / 0.824 + 1496 ≈
                            // 2467 hi px, about 1138 plan px.
                            Func<double, double> px = delegate(double x) { return (crop2.X + x / ts2) / o; };
                            Func<double, double> py = delegate(double y) { return (crop2.Y + y / ts2) / o; };
                            // Widths are only scaled, with no offset.
                            PlanOpening nq = new PlanOpening { Kind = q.Kind, X = px(q.X), Y = py(q.Y), Width = q.Width / ts2 / o };
                            if (!double.IsNaN(q.SwingX)) { nq.SwingX = px(q.SwingX); nq.SwingY = py(q.SwingY); }
                            mine.Add(nq);
                        }
                        // Each thread writes only its own slot, so the array needs no lock; a
                        // failed tile leaves its slot null.
                        tileOps[ti] = mine;
                    }
                    catch (Exception e) { Log.Write("plan detail openings " + ti + ": " + e.Message); }
                });
                th.IsBackground = true; ths.Add(th); th.Start();
            }

            // The stairs, one detail pass each, from a close-up of that stair alone.
            PlanStair[] newStairs = new PlanStair[r.Stairs.Count];
            for (int s = 0; s < r.Stairs.Count; s++)
            {
                int sIdx = s;
                PlanStair st = r.Stairs[s];
                // Bounding box of the stair in plan pixels: flight ends widened by half the flight
                // width, plus the corners of every landing.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (PlanFlight q in st.Flights) foreach (double[] p in new[] { new[] { q.X1, q.Y1 }, new[] { q.X2, q.Y2 } })
                    { x0 = Math.Min(x0, p[0] - q.Width / 2); x1 = Math.Max(x1, p[0] + q.Width / 2);
                      y0 = Math.Min(y0, p[1] - q.Width / 2); y1 = Math.Max(y1, p[1] + q.Width / 2); }
                foreach (PlanLanding q in st.Landings) { x0 = Math.Min(x0, Math.Min(q.X0, q.X1)); x1 = Math.Max(x1, Math.Max(q.X0, q.X1));
                    y0 = Math.Min(y0, Math.Min(q.Y0, q.Y1)); y1 = Math.Max(y1, Math.Max(q.Y0, q.Y1)); }
                // A stair with neither flights nor landings leaves the box inverted and is
                // skipped, keeping its first reading.
                if (x1 <= x0 || y1 <= y0) continue;
                // Margins are 40 % of the box plus 25 px on each side, clamped to the sheet.
                // Example: an 80 × 40 px stair gets 57 px left and right and 41 px above and
                // below.
                double m = (x1 - x0) * 0.4 + 25, mY = (y1 - y0) * 0.4 + 25;
                // Plan pixels times o give the crop in hi pixels.
                RectangleF crop = RectangleF.FromLTRB((float)(Math.Max(0, x0 - m) * o), (float)(Math.Max(0, y0 - mY) * o),
                    (float)(Math.Min(pw, x1 + m) * o), (float)(Math.Min(ph, y1 + mY) * o));
                double ts;
                byte[] jpg = Crop(hi, crop, out ts);
                int cw = (int)Math.Round(crop.Width * ts), chh = (int)Math.Round(crop.Height * ts);
                Thread th = SafeThreads.Make(delegate
                {
                    try
                    {
                        PlanReading d = PlanReading.FromJson(PelvatraCloud.PlanDetail(jpg, cw, chh, "stairs"), cw, chh);
                        // The close-up may show more than one stair; the one nearest its centre is the one asked about.
                        PlanStair best = null;
                        double bd = double.MaxValue;
                        foreach (PlanStair q in d.Stairs)
                        {
                            double tx = 0, ty = 0; int k = 0;
                            foreach (PlanFlight f in q.Flights) { tx += f.X1 + f.X2; ty += f.Y1 + f.Y2; k += 2; }
                            // Manhattan gap from the mean of the flight ends to the crop centre,
                            // less 5 per flight, so more flights win a near tie; a stair with no
                            // flights gives NaN and is never chosen.
                            double dist = Math.Abs(tx / k - cw / 2d) + Math.Abs(ty / k - chh / 2d) - q.Flights.Count * 5;
                            if (dist < bd) { bd = dist; best = q; }
                        }
                        if (best != null)
                        {
                            Func<double, double> ux = delegate(double x) { return (crop.X + x / ts) / o; };
                            Func<double, double> uy = delegate(double y) { return (crop.Y + y / ts) / o; };
                            // Only the kind, direction, flights and landings are taken; anything
                            // else set on the first stair is not carried over to the replacement.
                            PlanStair ns = new PlanStair { Kind = best.Kind, Down = best.Down };
                            foreach (PlanFlight f in best.Flights)
                                ns.Flights.Add(new PlanFlight { X1 = ux(f.X1), Y1 = uy(f.Y1), X2 = ux(f.X2), Y2 = uy(f.Y2), Width = f.Width / ts / o, Treads = f.Treads });
                            foreach (PlanLanding q in best.Landings)
                                ns.Landings.Add(new PlanLanding { X0 = ux(q.X0), Y0 = uy(q.Y0), X1 = ux(q.X1), Y1 = uy(q.Y1) });
                            newStairs[sIdx] = ns;
                        }
                    }
                    catch (Exception e) { Log.Write("plan detail stair " + sIdx + ": " + e.Message); }
                });
                th.IsBackground = true; ths.Add(th); th.Start();
            }

            // Each thread is waited for up to 320 s in turn, so the total wait can exceed that.
            foreach (Thread th in ths) th.Join(320000);
            for (int s = 0; s < newStairs.Length; s++)
                if (newStairs[s] != null && newStairs[s].Flights.Count > 0) r.Stairs[s] = newStairs[s];
            List<PlanOpening> found = new List<PlanOpening>();
            foreach (List<PlanOpening> mine in tileOps) if (mine != null) found.AddRange(mine);
            // With no openings from any tile, the first reading's openings stay as they are.
            if (found.Count == 0) return;
            // Merged across the tiles and the whole-plan read: the same door seen twice is one door.
            List<PlanOpening> all = new List<PlanOpening>();
            foreach (PlanOpening q in found)
            {
                // Two openings match when the Manhattan distance between their centres is under 60
                // % of the wider plus 4 px. Example: widths 30 and 34 with centres 10 px apart
                // give a limit of 24.4, so they merge; when the later one is wider, its width is
                // taken and the centres are averaged.
                PlanOpening ex = all.Find(delegate(PlanOpening z) { return Math.Abs(z.X - q.X) + Math.Abs(z.Y - q.Y) < Math.Max(z.Width, q.Width) * 0.6 + 4; });
                if (ex == null) { all.Add(q); continue; }
                if (q.Width > ex.Width) { ex.Width = q.Width; ex.X = (ex.X + q.X) / 2; ex.Y = (ex.Y + q.Y) / 2; }
                // A plain "opening" takes the more specific kind of a duplicate.
                if (ex.Kind == "opening" && q.Kind != "opening") ex.Kind = q.Kind;
                if (double.IsNaN(ex.SwingX) && !double.IsNaN(q.SwingX)) { ex.SwingX = q.SwingX; ex.SwingY = q.SwingY; }
            }
            // First-reading openings are kept only where no close-up found one, so on overlap the
            // close-up version wins.
            foreach (PlanOpening q in r.Openings)
                if (all.Find(delegate(PlanOpening z) { return Math.Abs(z.X - q.X) + Math.Abs(z.Y - q.Y) < Math.Max(z.Width, q.Width) * 0.6 + 4; }) == null)
                    all.Add(q);
            Log.Write("plan detail: " + r.Openings.Count + " openings first, " + found.Count + " in the close-ups, " + all.Count + " kept");
            r.Openings = all;
        }

        /// <summary>
        /// Scales the crop so its longer side is 1568 px, but never more than 3×, overlays a 100 px
        /// grid in the crop's own pixels, and returns JPEG at quality 90 with the scale used.
        /// Example: a 200 × 150 px stair crop is enlarged 3× to 600 × 450, while a 1904 px tile is
        /// shrunk by about 0.82.
        /// </summary>
        private static byte[] Crop(Bitmap src, RectangleF crop, out double scale)
        {
            scale = Math.Min(3.0, 1568d / Math.Max(crop.Width, crop.Height));
            int W = Math.Max(1, (int)Math.Round(crop.Width * scale)), H = Math.Max(1, (int)Math.Round(crop.Height * scale));
            using (Bitmap b = new Bitmap(W, H))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new RectangleF(0, 0, W, H), crop, GraphicsUnit.Pixel);
                    using (Pen p = new Pen(Color.FromArgb(60, 230, 40, 40), 1))
                    using (Font f = new Font("Arial", 9f))
                    using (SolidBrush w = new SolidBrush(Color.FromArgb(170, 220, 30, 30)))
                    {
                        for (int x = 100; x < W; x += 100) { g.DrawLine(p, x, 0, x, H); g.DrawString(x.ToString(), f, w, x + 2, 2); }
                        for (int y = 100; y < H; y += 100) { g.DrawLine(p, 0, y, W, y); g.DrawString(y.ToString(), f, w, 2, y + 2); }
                    }
                }
                return Jpeg(b, 90L);
            }
        }

        // -------- scaling, editing and drawing --------

        private static byte[] Jpeg(Bitmap b, long q)
        {
            // The same encoder lookup as WithGrid, with the quality passed in.
            ImageCodecInfo enc = null;
            foreach (ImageCodecInfo ci in ImageCodecInfo.GetImageEncoders()) if (ci.MimeType == "image/jpeg") enc = ci;
            using (MemoryStream ms = new MemoryStream())
            {
                if (enc != null)
                {
                    EncoderParameters p = new EncoderParameters(1); p.Param[0] = new EncoderParameter(Encoder.Quality, q);
                    b.Save(ms, enc, p);
                }
                else b.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Metres per plan pixel for the chosen mode. It falls through when the mode lacks its
        /// input: mode 4 needs a DWG, mode 2 a print size, mode 3 two points over 2 px apart. Any
        /// mode but 1 then uses the read dimension, and the typed width over the walls' pixel width
        /// comes last. Returns 0 with no reading.
        /// </summary>
        private double Scale()
        {
            if (reading == null) return 0;
            // Runs AutoScale once per new reading, before the mode is read, so the suggestion
            // already applies to this call.
            if (!ReferenceEquals(reading, scaleSeen)) { scaleSeen = reading; AutoScale(); }   // a new read filled in the suggestion
            int k = cScale.SelectedIndex;
            if (k == 4 && dwgM > 0) return dwgM;                               // the file's own units - exact on any picture
            // Example: a 300 dpi A3 scan 4961 px wide, read at 1568 px, gives paperM ≈ 0.000268;
            // at 1:100 that is about 0.0268 m per plan pixel.
            if (k == 2 && paperM > 0) return paperM * (double)nScaleN.Value;   // 1:N on the printed sheet - exact on any printed plan
            // Example: 5 m between points 250 px apart gives 0.02 m per pixel.
            if (k == 3 && hasA && hasB && PickDist() > 2) return (double)nDist.Value / PickDist();  // two points - exact on any picture
            if (k != 1 && reading.HasScale) return reading.ReadScale;
            double w = reading.WallsWidthPx;
            // Example: 15 m over walls 750 px wide gives 0.02; a wall width of 1 px or less falls
            // back to 0.02 m per pixel outright.
            return w <= 1 ? 0.02 : (double)nWidth.Value / w;
        }

        /// <summary>
        /// Turns the reading into a build at the current scale, reapplies manual wall heights and
        /// kinds, then refreshes the labels, both lists, the selection controls and the drawing.
        /// Every change to the reading's objects is followed by a call here.
        /// </summary>
        private void Rebuild()
        {
            if (reading == null) return;
            double s = Scale();
            build = PlanTo3D.Build(reading, s);

            // Same walls as before: keep manual heights; otherwise the new defaults apply.
            if (build.Walls.Count != lastWallCount) { wallH.Clear(); wallKind.Clear(); }
            lastWallCount = build.Walls.Count;
            // Overrides are keyed by index, so each is applied only while its index exists in the
            // new build.
            foreach (KeyValuePair<int, double> kv in wallH) if (kv.Key < build.Walls.Count) build.Walls[kv.Key].Height = kv.Value;
            foreach (KeyValuePair<int, string> kv in wallKind) if (kv.Key < build.Walls.Count) build.Walls[kv.Key].Kind = kv.Value;

            // In mode 0 the width box takes the built width; Loading is raised so OnChanged,
            // should it run, does not treat this as a user edit.
            bool b = Loading; Loading = true;
            if (cScale.SelectedIndex == 0 && build.Width > 0) Set(nWidth, build.Width);
            Loading = b;

            lblScale.Text = (reading.HasScale ? "Read on the plan: " + (reading.ScaleText.Length > 0 ? "\"" + reading.ScaleText + "\" = " : "")
                + reading.ScaleMeters.ToString("0.00") + " m" : "No dimension could be read: type the overall width.")
                + "\nThe building: " + build.Width.ToString("0.00") + " × " + build.Depth.ToString("0.00") + " m";
            // ScaleLabel may replace lblScale with the exact-scale text for modes 2 to 4.
            ScaleLabel();
            int doors = 0, windows = 0, glass = 0;
            // Any opening not flagged as a door is counted as a window.
            foreach (PlanOpening o in build.Openings) { if (o.IsDoor) doors++; else windows++; }
            foreach (ReadWall q in build.Walls) if (q.Glass) glass++;
            Info.Text = build.Walls.Count + " walls" + (glass > 0 ? " (" + glass + " glass)" : "") + " · " + doors + " doors · " + windows + " windows · " + build.Stairs.Count + " stairs · " + build.Rooms.Count + " rooms · " + build.Furniture.Count + " furniture"
                + (build.Notes.Count > 0 ? "   ·   " + build.Notes.Count + " skipped" : "") + "   ·   click anything on the drawing to change it, then Build in Revit";
            FillWalls(); FillStairs(); ShowSelection(); Redraw();
        }

        /// <summary>
        /// A snapshot of every control as a PlanSettings, taken fresh on each call: list heights
        /// and the preview depend on it, and OnAccept returns it. Empty selections fall back to
        /// Auto for types and to an empty name elsewhere.
        /// </summary>
        private PlanSettings Current()
        {
            return new PlanSettings
            {
                Level = cLevel.SelectedItem as string ?? "",
                ExtWall = cExt.SelectedItem as string ?? Auto,
                IntWall = cInt.SelectedItem as string ?? Auto,
                GlassWall = cGlass.SelectedItem as string ?? "",
                FloorType = cFloor.SelectedItem as string ?? "",
                DoorType = cDoor.SelectedItem as string ?? Auto,
                WindowType = cWin.SelectedItem as string ?? Auto,
                Material = MatName(cMat),
                WallHeight = (double)nHeight.Value, BoundaryHeight = (double)nBoundH.Value, ParapetHeight = (double)nParaH.Value,
                DoorHeight = (double)nDoorH.Value, WindowHeight = (double)nWinH.Value, Sill = (double)nSill.Value,
                Floor = chkFloor.Checked, Rooms = chkRooms.Checked, Furniture = chkFurn.Checked, SizeTypes = chkSizes.Checked,
                Stairs = chkStairs.Checked, RevitStairs = cStairAs.SelectedIndex == 0,
                FloorMode = Math.Max(0, cFloorMode.SelectedIndex), FurnitureFamilies = cFurnAs.SelectedIndex == 0, RevitTrees = chkTrees.Checked, ExtraStoreys = nStoreys == null ? 0 : (int)nStoreys.Value - 1
            };
        }

        /// <summary>
        /// An unknown kind is shown as its raw text.
        /// </summary>
        private static string KindName(string k) { int i = Array.IndexOf(Kinds, k); return i < 0 ? k : KindNames[i]; }

        /// <summary>
        /// Refills the wall list from build, keeping the selected indices that still exist, with
        /// syncing raised throughout so the refill does not call ShowSelection. A star marks walls
        /// with a manual height; the height shown comes from the service with the current settings.
        /// </summary>
        private void FillWalls()
        {
            if (lstWalls == null) return;
            syncing = true;
            List<int> sel = new List<int>(); foreach (int i in lstWalls.SelectedIndices) sel.Add(i);
            lstWalls.BeginUpdate(); lstWalls.Items.Clear();
            PlanSettings st = Current();
            if (build != null)
                for (int i = 0; i < build.Walls.Count; i++)
                {
                    ReadWall q = build.Walls[i];
                    // Names are shortened: "Glass (curtain wall)" shows as "Glass", "Site / garden
                    // wall" as "Site wall".
                    lstWalls.Items.Add("W" + (i + 1) + "  " + KindName(q.Kind).Replace(" (curtain wall)", "").Replace(" (low wall)", "").Replace(" / garden", "")
                        + (q.Curved ? ", curved" : "") + "  ·  " + q.Length.ToString("0.0") + " m  ·  h " + PlanTo3DService.WallHeight(q, st).ToString("0.00")
                        + (double.IsNaN(q.Height) ? "" : " *"));
                }
            foreach (int i in sel) if (i < lstWalls.Items.Count) lstWalls.SetSelected(i, true);
            lstWalls.EndUpdate(); syncing = false;
        }

        private void FillStairs()
        {
            if (lstStairs == null) return;
            syncing = true;
            // The selected index is restored after the refill if it still exists.
            int pick = lstStairs.SelectedIndex;
            lstStairs.BeginUpdate(); lstStairs.Items.Clear();
            PlanSettings s = Current();
            if (build != null)
                for (int i = 0; i < build.Stairs.Count; i++)
                    lstStairs.Items.Add(build.Stairs[i].Name(i) + "   ·   " + PlanTo3DService.StairHeight(build.Stairs[i], s).ToString("0.00") + " m");
            if (pick >= 0 && pick < lstStairs.Items.Count) lstStairs.SelectedIndex = pick;
            lstStairs.EndUpdate();
            lblStairNote.Text = build == null ? "Read the plan: every stair is listed here. Choose one, then set its height."
                : build.Stairs.Count == 0 ? "No stair was read on this plan."
                : build.Stairs.Count + " stairs read - choose one to set its height (the arrow on the drawing goes up).";
            syncing = false;
        }

        /// <summary>
        /// Applies the change to StairSource, the reading's own stair, then rebuilds; the index is
        /// selected again because Rebuild refills the list.
        /// </summary>
        private void EditStair(Action<PlanStair> f)
        {
            int i = lstStairs.SelectedIndex;
            // Bounds are checked against StairSource, which is indexed the same way as the list.
            if (build == null || i < 0 || i >= build.StairSource.Count) { Info.Text = "Choose a stair in the list (or click it on the drawing) first."; return; }
            f(build.StairSource[i]);
            Rebuild();
            if (i < lstStairs.Items.Count) lstStairs.SelectedIndex = i;
        }

        /// <summary>
        /// Changes the piece held in selFurn and rebuilds; a deleted piece is deselected first, so
        /// its controls are hidden.
        /// </summary>
        private void EditFurn(Action<PlanFurniture> f)
        {
            if (selFurn == null) { Info.Text = "Click a furniture piece on the drawing first."; return; }
            f(selFurn);
            if (selFurn.Deleted) selFurn = null;
            Rebuild();
        }

        /// <summary>
        /// Loads the selection into the edit controls: the first selected wall's height and kind,
        /// the selected stair's height, the selected piece's type. shownSelH and shownStairH take
        /// the loaded values, so the OnChanged call that follows, outside Loading, sees no height
        /// edit.
        /// </summary>
        private void ShowSelection()
        {
            if (build == null || nSelH == null) return;
            bool b = Loading; Loading = true;
            try
            {
                PlanSettings st = Current();
                if (lstWalls.SelectedIndices.Count > 0)
                {
                    ReadWall q = build.Walls[lstWalls.SelectedIndices[0]];
                    Set(nSelH, PlanTo3DService.WallHeight(q, st));
                    shownSelH = nSelH.Value;
                    cSelKind.SelectedIndex = Math.Max(0, Array.IndexOf(Kinds, q.Kind));
                }
                if (lstStairs.SelectedIndex >= 0 && lstStairs.SelectedIndex < build.Stairs.Count)
                {
                    Set(nStairH, PlanTo3DService.StairHeight(build.Stairs[lstStairs.SelectedIndex], st));
                    shownStairH = nStairH.Value;
                }
                if (selFurn != null)
                {
                    int i = Array.IndexOf(FurnitureTypes, selFurn.Type);
                    // A type not in FurnitureTypes selects the last entry, "other".
                    cFurnType.SelectedIndex = i >= 0 ? i : FurnitureTypes.Length - 1;
                    lblFurnSel.Text = "Selected: " + Pretty(selFurn.Type) + (selFurn.Checked ? " (checked by Pelvatra AI)" : "");
                }
                else lblFurnSel.Text = "Click a piece on the drawing to change its type, turn or delete it.";
            }
            finally { Loading = b; }
            OnChanged();
        }

        /// <summary>
        /// Runs on every control change. The first half sets what is visible and reloads a PDF when
        /// its page changes; the second half, skipped while Loading or before a build exists,
        /// applies edits to the selected walls, stair and piece and rebuilds when the scale moved.
        /// </summary>
        protected override void OnChanged()
        {
            if (cView == null) return;   // the window is still being built
            bool pdf = file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
            Vis(nPage, pdf);
            // lastPage makes the reload happen once per page change, not on every later call.
            if (pdf && (int)nPage.Value != lastPage && plan != null) { lastPage = (int)nPage.Value; LoadPlan(); }
            // Shown here, then hidden again by ScaleUi for modes 2 to 4, so ScaleUi must come
            // after.
            Vis(nWidth, true);
            ScaleUi();
            Vis(cFloor, chkFloor.Checked);
            Vis(cFloorMode, chkFloor.Checked);
            Vis(cMat, chkFurn.Checked);
            Vis(cFurnAs, chkFurn.Checked); Vis(chkTrees, chkFurn.Checked);
            bool selW = build != null && lstWalls.SelectedIndices.Count > 0;
            Vis(nSelH, selW); Vis(cSelKind, selW);
            Vis(rowWallBtns, build != null);
            bool selS = build != null && lstStairs.SelectedIndex >= 0;
            Vis(lstStairs, build != null && build.Stairs.Count > 0);
            Vis(nStairH, selS); Vis(rowStairBtns, selS); Vis(cStairAs, chkStairs.Checked);
            Vis(cFurnType, selFurn != null); Vis(rowFurnBtns, selFurn != null);

            if (Loading || build == null) return;
            bool rebuildW = false;
            // Compared with the value ShowSelection last loaded, so heights are written only when
            // the user changed the box; a change then goes to every selected wall.
            bool heightChanged = nSelH.Value != shownSelH;
            shownSelH = nSelH.Value;
            foreach (int i in lstWalls.SelectedIndices)
            {
                double h = (double)nSelH.Value;
                string kind = Kinds[Math.Max(0, cSelKind.SelectedIndex)];
                ReadWall q = build.Walls[i];
                if (heightChanged) { q.Height = h; wallH[i] = h; rebuildW = true; }
                if (q.Kind != kind)
                {
                    // Requires focus because ShowSelection fills the box from the first selected
                    // wall; without it, selecting walls of mixed kinds would give all of them the
                    // first one's kind.
                    if (cSelKind.Focused) { q.Kind = kind; wallKind[i] = kind; rebuildW = true; }
                }
            }
            if (selS && lstStairs.SelectedIndex < build.Stairs.Count)
            {
                PlanStair st = build.Stairs[lstStairs.SelectedIndex];
                double h = (double)nStairH.Value;
                // The height goes to both the built and the source stair, so it shows now and
                // survives the next Rebuild.
                if (nStairH.Value != shownStairH) { shownStairH = nStairH.Value; st.Height = h; build.StairSource[lstStairs.SelectedIndex].Height = h; FillStairs(); }
            }
            if (selFurn != null && cFurnType.Focused && cFurnType.SelectedIndex >= 0 && FurnitureTypes[cFurnType.SelectedIndex] != selFurn.Type)
            { selFurn.Type = FurnitureTypes[cFurnType.SelectedIndex]; Rebuild(); return; }   // a new family, IN the read layout
            if (rebuildW) FillWalls();
            // A changed width, 1:N, distance or mode leaves the build at an old scale, which
            // triggers a rebuild.
            if (reading != null && Math.Abs(build.MetersPerPixel - Scale()) > 1e-9) Rebuild();
        }

        protected override bool OnGo()
        {
            // Building needs at least one wall.
            if (build == null || build.Walls.Count == 0) { Info.Text = "Read the plan first."; return false; }
            return true;
        }

        protected override void OnAccept()
        {
            // Hands over the build on screen and a settings snapshot taken now.
            Result = build;
            Settings = Current();
        }

        /// <summary>
        /// Turns a click into a selection. The point goes back through the view zoom (ViewPoint),
        /// then the fit (vox, voy, vk) into plan pixels, then into building metres with Y up, by
        /// flipping against the image height and subtracting the build offsets; every hit test runs
        /// in metres.
        /// </summary>
        private void PreviewClick(object sender, MouseEventArgs e)
        {
            // While scale points are being picked, the click belongs to the picker.
            if (ScalePick(e)) return;
            if (build == null || reading == null || e.Button != MouseButtons.Left) return;
            double mpp = build.MetersPerPixel;
            int ih = reading.ImageH;
            Point vp = ViewPoint(e.Location);                                   // the zoomed view back to drawing coordinates
            double bx = (vp.X - vox) / vk * mpp - build.OffX;                   // building metres (Y up)
            double by = (ih - (vp.Y - voy) / vk) * mpp - build.OffY;

            // Furniture first: a small table left in front of a couch is the thing clicked, not the couch.
            double tol = 6f / vk * mpp;
            PlanFurniture hitF = null;
            double area = double.MaxValue;
            for (int i = 0; i < build.Furniture.Count; i++)
            {
                PlanFurniture f = build.Furniture[i];
                // Rotating by minus the facing puts the click in the piece's own axes, so a plain
                // box test works; among overlapping pieces the smallest area wins.
                double a = (0 - f.Facing) * Math.PI / 180.0;                    // into the piece's own axes
                double dx = bx - f.X, dy = by - f.Y;
                double lx = dx * Math.Cos(a) - dy * Math.Sin(a), ly = dx * Math.Sin(a) + dy * Math.Cos(a);
                // hitF takes the source piece, not the built copy, so edits reach the reading.
                if (Math.Abs(lx) <= f.W / 2 + tol && Math.Abs(ly) <= f.D / 2 + tol && f.W * f.D < area) { area = f.W * f.D; hitF = build.FurnitureSource[i]; }
            }
            int stairHit = -1;
            // The first stair with any flight within half its width plus tol wins; each flight is
            // tested as a segment by borrowing a ReadWall for SegDist.
            for (int s = 0; s < build.Stairs.Count && stairHit < 0; s++)
                foreach (PlanFlight f in build.Stairs[s].Flights)
                {
                    ReadWall rw = new ReadWall { X1 = f.X1, Y1 = f.Y1, X2 = f.X2, Y2 = f.Y2 };
                    double along;
                    if (PlanTo3D.SegDist(bx, by, rw, out along) <= f.Width / 2 + tol) { stairHit = s; break; }
                }
            int hit = -1;
            double best = double.MaxValue;
            for (int i = 0; i < build.Walls.Count; i++)
            {
                double along;
                double d = PlanTo3D.WallDist(bx, by, build.Walls[i], out along);
                // The nearest wall within half its thickness plus tol.
                if (d <= build.Walls[i].Thick / 2 + tol && d < best) { best = d; hit = i; }
            }
            bool multi = (ModifierKeys & (Keys.Control | Keys.Shift)) != 0;
            syncing = true;                                                     // the lists stay quiet while the selection is set
            try
            {
                // A wall beats furniture only when the click lies inside the wall proper, without
                // tolerance; then come stairs, then furniture, and a click on nothing clears every
                // selection.
                if (hit >= 0 && (hitF == null || best <= build.Walls[hit].Thick / 2))
                {
                    if (!multi) lstWalls.ClearSelected();
                    // Ctrl or Shift toggles the wall instead of replacing the selection.
                    lstWalls.SetSelected(hit, multi ? !lstWalls.GetSelected(hit) : true);
                    // Scrolls so the wall shows with up to three rows above it.
                    lstWalls.TopIndex = Math.Max(0, hit - 3);
                    selFurn = null;
                }
                else if (stairHit >= 0)                                         // a flight before the furniture on it
                {
                    lstStairs.SelectedIndex = stairHit;
                    if (!multi) lstWalls.ClearSelected();
                    selFurn = null;
                }
                else if (hitF != null)
                {
                    selFurn = hitF;
                    if (!multi) lstWalls.ClearSelected();
                    lstStairs.ClearSelected();
                }
                else { lstWalls.ClearSelected(); lstStairs.ClearSelected(); selFurn = null; }
            }
            finally { syncing = false; }
            ShowSelection();
            Redraw();
        }

        /// <summary>
        /// Draws the preview in layers: the sheet (veiled once built, or left out in the second
        /// view), open areas, floor outlines, furniture, stairs, walls, openings cut into walls,
        /// room names, the read scale line and a legend. The fit found here is kept in vk, vox and
        /// voy for the click code.
        /// </summary>
        protected override void Draw(Graphics g, int w, int h)
        {
            g.Clear(Color.FromArgb(250, 250, 248));
            if (plan == null)
            {
                using (Font f = new Font("Segoe UI", 11f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 120, 120)))
                    g.DrawString("1. Choose or drag the plan (image or PDF)\n2. Read the plan\n3. Click walls, stairs or furniture to change them, then Build in Revit", f, b, 30, 30);
                return;
            }
            // The fit leaves 20 px across and 30 px down; the vertical centring keeps 14 px of
            // that for the legend line at the bottom.
            float k = Math.Min((w - 20f) / plan.Width, (h - 30f) / plan.Height);
            float ox = (w - plan.Width * k) / 2f, oy = (h - 14 - plan.Height * k) / 2f;
            vk = k; vox = ox; voy = oy;          // the plan is one image: zooming it is just a bigger picture
            // The sheet itself - unless only what was read is wanted.
            if (!(cView != null && cView.SelectedIndex == 1 && build != null))
            {
                Rectangle rc = new Rectangle((int)ox, (int)oy, (int)(plan.Width * k), (int)(plan.Height * k));
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(plan, rc);
                // A white veil at about 60 % opacity dims the sheet so the read elements stand
                // out.
                if (build != null) using (SolidBrush veil = new SolidBrush(Color.FromArgb(150, 255, 255, 255))) g.FillRectangle(veil, rc);
            }
            if (build == null || reading == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            double mpp = build.MetersPerPixel;
            int ih = reading.ImageH;
            // P maps building metres (Y up) to screen: add the offsets, divide by metres per
            // pixel, flip against the image height, then apply the fit; the reverse of the math in
            // PreviewClick.
            Func<double, double, PointF> P = delegate(double bx, double by)
            { return new PointF(ox + (float)((bx + build.OffX) / mpp) * k, oy + (float)(ih - (by + build.OffY) / mpp) * k); };
            // Used to decide whether a piece's name fits inside it.
            float linePx = (float)(1.0 / mpp) * k;                                     // one metre in screen pixels

            PlanSettings st = Current();

            // What is left open (courtyards, gardens, shafts), hatched green.
            using (HatchBrush hb = new HatchBrush(HatchStyle.LightUpwardDiagonal, Color.FromArgb(120, 70, 150, 90), Color.FromArgb(30, 120, 190, 130)))
                foreach (PlanVoid v in build.Voids)
                {
                    // Corners taken as (X0, Y1) and (X1, Y0), so after the Y flip the top-left on
                    // screen comes first.
                    PointF a = P(v.X0, v.Y1), b = P(v.X1, v.Y0);
                    g.FillRectangle(hb, a.X, a.Y, b.X - a.X, b.Y - a.Y);
                }

            // The floors, as the slabs will be cut.
            if (chkFloor.Checked)
                using (Pen pf = new Pen(Color.FromArgb(170, 150, 100, 40), 1.6f) { DashStyle = DashStyle.Dot })
                    foreach (Clipper2Lib.PathD u in PlanTo3D.FloorRegions(build))
                    {
                        PointF[] f = new PointF[u.Count];
                        for (int p = 0; p < u.Count; p++) f[p] = P(u[p].x, u[p].y);
                        // Rings under three points are skipped, since a polygon needs three.
                        if (f.Length >= 3) g.DrawPolygon(pf, f);
                    }

            using (Pen exPen = new Pen(Color.FromArgb(200, 40, 140, 70), 1.4f))
            using (Pen sulPen = new Pen(Color.FromArgb(240, 255, 170, 0), 3f))
            using (SolidBrush fillB = new SolidBrush(Color.FromArgb(50, 60, 170, 90)))
            using (Font fnt = new Font("Segoe UI", 7f))
            using (SolidBrush tB = new SolidBrush(Color.FromArgb(30, 100, 50)))
                for (int i = 0; i < build.Furniture.Count; i++)
                {
                    PlanFurniture f = build.Furniture[i];
                    double a = f.Facing * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
                    PointF[] ring = new PointF[4];
                    int n = 0;
                    foreach (double[] c in new[] { new[] { -f.W / 2, -f.D / 2 }, new[] { f.W / 2, -f.D / 2 },
                                                   new[] { f.W / 2, f.D / 2 }, new[] { -f.W / 2, f.D / 2 } })
                        ring[n++] = P(f.X + c[0] * ca - c[1] * sa, f.Y + c[0] * sa + c[1] * ca);
                    g.FillPolygon(fillB, ring);
                    g.DrawPolygon(ReferenceEquals(build.FurnitureSource[i], selFurn) ? sulPen : exPen, ring);
                    // From the centre to the front edge; at facing 0 it runs toward −Y, which is
                    // down on screen.
                    g.DrawLine(exPen, P(f.X, f.Y), P(f.X + sa * (f.D / 2), f.Y - ca * (f.D / 2)));   // which way it faces
                    string nm = Pretty(f.Type);
                    SizeF sz = g.MeasureString(nm, fnt);
                    // Names are drawn only when they fit the piece's longer side, or always for
                    // the selected piece.
                    if (sz.Width < Math.Max(f.W, f.D) * linePx || ReferenceEquals(build.FurnitureSource[i], selFurn))
                        g.DrawString(nm, fnt, tB, P(f.X, f.Y).X - sz.Width / 2, P(f.X, f.Y).Y - sz.Height / 2);
                }

            // Stairs read off the floor plan - the arrowheads go UP.
            using (Pen exPen = new Pen(Color.FromArgb(220, 120, 60, 170), 1.2f))
            using (Pen sulPen = new Pen(Color.FromArgb(240, 255, 170, 0), 3f))
            using (Pen arrow = new Pen(Color.FromArgb(230, 120, 60, 170), 2f) { EndCap = LineCap.ArrowAnchor })
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(60, 150, 90, 200)))
            using (Font fnt = new Font("Segoe UI Semibold", 8f))
            using (SolidBrush tB = new SolidBrush(Color.FromArgb(90, 40, 130)))
                for (int s = 0; s < build.Stairs.Count; s++)
                {
                    PlanStair q = build.Stairs[s];
                    // Laid out at the height the service gives with the current settings, so the
                    // risers drawn match those built.
                    StairLayout lay = PlanTo3D.Layout(q, PlanTo3DService.StairHeight(q, st));
                    bool sel = lstStairs.SelectedIndex == s;
                    foreach (List<Pt2> pts in lay.Landings)
                    {
                        PointF[] ring = pts.ConvertAll(delegate (Pt2 p) { return P(p.X, p.Y); }).ToArray();
                        g.FillPolygon(fill, ring);
                        g.DrawPolygon(sel ? sulPen : exPen, ring);
                    }
                    foreach (StairRun r in lay.Runs)
                    {
                        foreach (Pt2[] poly in r.Steps)          // the steps, one by one
                        {
                            PointF[] ring = Array.ConvertAll(poly, delegate (Pt2 p) { return P(p.X, p.Y); });
                            g.FillPolygon(fill, ring);
                            g.DrawPolygon(sel ? sulPen : exPen, ring);
                        }
                        g.DrawLine(arrow, P(r.A.X, r.A.Y), P(r.B.X, r.B.Y));         // the way up, arrowhead and all
                    }
                    if (lay.Runs.Count > 0)
                    {
                        // Example tag: "S2 ↑ 3.00 m · 18 risers", placed at the start of the first
                        // run.
                        string tag = "S" + (s + 1) + (q.Down ? " ↓ " : " ↑ ") + lay.Height.ToString("0.00") + " m · " + lay.Risers + " risers";
                        PointF at = P(lay.Runs[0].A.X, lay.Runs[0].A.Y);
                        SizeF sz = g.MeasureString(tag, fnt);
                        g.FillRectangle(Brushes.White, at.X - 2, at.Y + 4, sz.Width + 4, sz.Height);
                        g.DrawString(tag, fnt, tB, at.X, at.Y + 4);
                    }
                }

            // Walls, coloured by what they are; the selected ones outlined and labelled.
            HashSet<int> sel2 = new HashSet<int>();
            // The selected indices as a set, for lookups inside the wall loop.
            foreach (int i in lstWalls.SelectedIndices) sel2.Add(i);
            using (SolidBrush extB = new SolidBrush(Color.FromArgb(205, 200, 45, 45)))
            using (SolidBrush intB = new SolidBrush(Color.FromArgb(185, 225, 120, 40)))
            using (SolidBrush bndB = new SolidBrush(Color.FromArgb(185, 120, 120, 120)))
            using (SolidBrush pryB = new SolidBrush(Color.FromArgb(185, 150, 90, 190)))
            using (SolidBrush glsB = new SolidBrush(Color.FromArgb(200, 40, 170, 220)))
            using (Pen selPen = new Pen(Color.FromArgb(250, 255, 170, 0), 3f))
            using (Font wfn = new Font("Segoe UI Semibold", 8f))
            {
                for (int i = 0; i < build.Walls.Count; i++)
                {
                    ReadWall q = build.Walls[i];
                    PointF[] body = PlanTo3D.Footprint(q, 0).ConvertAll(delegate (Pt2 p) { return P(p.X, p.Y); }).ToArray();
                    if (body.Length < 3) continue;
                    // Colour by kind, checked in this order: exterior, boundary, parapet, then the
                    // Glass flag, else interior; so a glass wall of exterior kind draws red.
                    Brush bb = q.Kind == "exterior" ? extB : q.Kind == "boundary" ? bndB : q.Kind == "parapet" ? pryB : q.Glass ? glsB : intB;
                    g.FillPolygon(bb, body);
                    if (!sel2.Contains(i)) continue;
                    g.DrawPolygon(selPen, body);
                    Pt2 mid = PlanTo3D.PointAt(q, q.Length / 2);
                    PointF lp = P(mid.X, mid.Y);
                    string lab = "W" + (i + 1) + " · " + PlanTo3DService.WallHeight(q, st).ToString("0.00") + " m";
                    SizeF sz = g.MeasureString(lab, wfn);
                    g.FillRectangle(Brushes.Black, lp.X - sz.Width / 2 - 2, lp.Y - sz.Height - 6, sz.Width + 4, sz.Height);
                    g.DrawString(lab, wfn, Brushes.White, lp.X - sz.Width / 2, lp.Y - sz.Height - 6);
                }
            }
            using (SolidBrush cut = new SolidBrush(Color.FromArgb(240, 255, 255, 255)))
            using (Pen door = new Pen(Color.FromArgb(30, 110, 200), 2f))
            using (Pen win = new Pen(Color.FromArgb(0, 170, 210), 3f))
            {
                // Each opening sits on its wall around the distance Along, half its width to
                // either side, and is first painted white across the wall's full thickness.
                foreach (PlanOpening op in build.Openings)
                {
                    ReadWall q = build.Walls[op.Wall];
                    Pt2 a = PlanTo3D.PointAt(q, op.Along - op.Width / 2), b = PlanTo3D.PointAt(q, op.Along + op.Width / 2);
                    double L = SketchModel.Dist(a, b);
                    // Zero-length openings are skipped, as the unit direction below divides by the
                    // length.
                    if (L < 1e-6) continue;
                    // (nx, ny) is the wall normal scaled to half the thickness; the ends plus and
                    // minus it give the two faces.
                    double tx = (b.X - a.X) / L, ty = (b.Y - a.Y) / L, nx = -ty * q.Thick / 2, ny = tx * q.Thick / 2;   // across the wall
                    // The gap is cut out of the wall first.
                    g.FillPolygon(cut, new[] { P(a.X + nx, a.Y + ny), P(b.X + nx, b.Y + ny), P(b.X - nx, b.Y - ny), P(a.X - nx, a.Y - ny) });
                    if (op.IsDoor)
                    {
                        g.DrawLine(door, P(a.X + nx, a.Y + ny), P(a.X - nx, a.Y - ny));    // the two jambs
                        g.DrawLine(door, P(b.X + nx, b.Y + ny), P(b.X - nx, b.Y - ny));
                        g.DrawLine(door, P(a.X, a.Y), P(b.X, b.Y));                        // the leaf, closed
                    }
                    else g.DrawLine(win, P(a.X, a.Y), P(b.X, b.Y));                        // window: a line in the wall
                }
            }
            // Room names last of all, so they sit over fill and walls alike.
            using (Font rf = new Font("Segoe UI Semibold", 8.5f))
            using (SolidBrush rt = new SolidBrush(Color.FromArgb(40, 40, 40)))
            using (SolidBrush rt2 = new SolidBrush(Color.FromArgb(40, 120, 60)))
            {
                foreach (ReadRoom r in build.Rooms)
                {
                    SizeF sz = g.MeasureString(r.Name, rf);
                    PointF p = P(r.X, r.Y);
                    // Outdoor rooms are labelled in green, others in dark grey.
                    g.DrawString(r.Name, rf, r.Outdoor ? rt2 : rt, p.X - sz.Width / 2, p.Y - sz.Height / 2);
                }
            }
            // The dimension the scale was read from.
            if (reading.HasScale && cScale.SelectedIndex == 0)
            {
                // The read dimension is in sheet pixels, so it is placed with the fit only, not
                // through P.
                using (Pen sc = new Pen(Color.FromArgb(220, 120, 0, 200), 2) { DashStyle = DashStyle.Dash })
                    g.DrawLine(sc, ox + (float)reading.ScaleX1 * k, oy + (float)reading.ScaleY1 * k,
                        ox + (float)reading.ScaleX2 * k, oy + (float)reading.ScaleY2 * k);
            }
            using (Font f = new Font("Segoe UI", 8f))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(90, 90, 90)))
                g.DrawString("red exterior · orange interior · grey site wall · blue glass · purple stairs (arrow = up) · green furniture · dashed brown = floor · hatched = left open · click to select",
                    f, b, 10, h - 18);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A running worker holds its own copies, so disposing the two sheets here does not
            // take them away from it.
            if (plan != null) plan.Dispose();
            if (hiRes != null) hiRes.Dispose();
            base.OnFormClosed(e);
        }

        // -------- real distances: scale ratio, AutoCAD units, two points --------

        private void PlanExtras(Panel sec2, Panel sec3)
        {
            // Appended after the two ScaleModes, giving indices 2, 3 and 4 as used in Scale.
            cScale.Items.Add("The drawing scale 1 : N (as printed)");
            cScale.Items.Add("Two points I click and their real distance");
            cScale.Items.Add("The AutoCAD file's own units (DWG / DXF)");
            cDwgUnits = Combo(sec2, "AutoCAD units", DwgUnitNames(), true);
            cDwgUnits.SelectedIndexChanged += DwgUnitsChanged;
            // A DWG/DXF dropped anywhere opens it directly - no need to hunt for the button.
            AcceptDroppedFiles(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp", ".gif", ".pdf", ".dwg", ".dxf" }, DropPlan);
            // 1:N allows 1 to 5000 in steps of 5, defaulting to 100.
            nScaleN = Num(sec2, "Drawing scale 1 :", 1, 5000, 0, 5); Set(nScaleN, 100);
            nDist = Num(sec2, "Real distance between the two points (m)", 0.05M, 2000, 2, 0.1M); Set(nDist, 5);
            btnPick = Button(sec2, "Pick the two points on the plan", PickStart, false);
            lblPaper = Note(sec2, "", 46);
            nStoreys = Num(sec3, "Storeys (the same plan on every level)", 1, 80, 0, 1); Set(nStoreys, 1);
            // The two-point line is painted on top of the preview's own drawing.
            Preview.Paint += ScalePaint;
            ScaleUi();
        }

        // How big a printed metre is, in this sheet's CURRENT pixels.
        private void PaperOf(Bitmap src)
        {
            // A new picture resets the DWG scale, the print size and any picked points, since all
            // are tied to the old sheet's pixels.
            dwgM = 0;
            paperM = 0; hasA = hasB = false; pickStage = 0;
            try
            {
                double dpi = 0;
                if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    dpi = src.HorizontalResolution;
                    // A rendered PDF page carries its render resolution; 96 dpi is treated as no
                    // print size.
                    if (Math.Abs(dpi - 96) < 0.5) dpi = 0;     // the render default: no real print size
                }
                else using (Image o = Image.FromFile(file))
                    { if ((o.Flags & (int)ImageFlags.HasRealDpi) != 0) dpi = o.HorizontalResolution; }
                // Accepts 30 to 4800 dpi. An inch is 0.0254 m, and the source-to-plan width ratio
                // carries that into plan pixels. Example: 300 dpi, 4961 px source and 1568 px plan
                // give about 0.000268 m per plan pixel.
                if (dpi >= 30 && dpi <= 4800 && plan != null && plan.Width > 0)
                    paperM = 0.0254 / dpi * src.Width / plan.Width;     // metres per pixel of the plan we draw
                Log.Write("plan to 3D: " + src.Width + " x " + src.Height + " px, " + (paperM > 0 ? dpi.ToString("0.#") + " dpi, sheet " + SheetText() : "no print size"));
            }
            catch (Exception e) { Log.Write("plan to 3D paper: " + e.Message); }
        }

        // The sheet in millimetres, with the A size that matches it.
        private string SheetText()
        {
            // Sheet size in millimetres, with an A size appended when both sides are within 4 mm
            // of A0 to A5 in either orientation. Example: 420 × 297 mm gives " (A3)".
            if (paperM <= 0 || plan == null) return "";
            double wmm = paperM * plan.Width * 1000, hmm = paperM * plan.Height * 1000;
            double max = Math.Max(wmm, hmm), min = Math.Min(wmm, hmm);
            string size = "";
            double[,] a = { { 1189, 841 }, { 841, 594 }, { 594, 420 }, { 420, 297 }, { 297, 210 }, { 210, 148 }, { 148, 105 } };
            for (int i = 0; i < 6; i++)
                if (Math.Abs(max - a[i, 0]) < 4 && Math.Abs(min - a[i, 1]) < 4) size = " (A" + i + ")";
            return wmm.ToString("0") + " × " + hmm.ToString("0") + " mm" + size;
        }

        // The length between the two picked points, in plan pixels.
        private double PickDist()
        {
            double dx = pickB.X - pickA.X, dy = pickB.Y - pickA.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // Fill in the suggestion when a new plan loads: the two picked points, or the
        // file's own units, or the sheet's printed size.
        private void AutoScale()
        {
            // Picks a mode in order of exactness: two placed points (3), a DWG's units (4), a
            // print size (2). With a print size and a read dimension, the implied N snaps to a
            // standard scale within 4 %, else nothing changes. Example: 0.0268 m/px over paperM
            // 0.000268 gives N = 100; N = 97 also snaps to 100, since 3 ≤ 4.
            if (cScale == null || nScaleN == null || reading == null) return;
            int pick = -1;
            if (hasA && hasB) pick = 3;                                  // two points already set: keep them - exact
            else if (dwgM > 0) pick = 4;                                 // an AutoCAD file: its own true size
            else if (paperM > 0)
            {
                // Exact on a printed sheet: the drawing's 1:N, times the sheet's printed size.
                if (!reading.HasScale) pick = 2;
                else
                {
                    double n = reading.ReadScale / paperM;
                    foreach (string c in "10,20,25,40,50,75,100,125,150,200,250,300,400,500".Split(','))
                    {
                        int v = int.Parse(c.Trim());
                        if (Math.Abs(n - v) <= v * 0.04) { bool lb = Loading; Loading = true; Set(nScaleN, v); Loading = lb; pick = 2; break; }
                    }
                }
            }
            // Set under Loading so the mode change is not treated as a user edit.
            if (pick >= 0 && cScale.SelectedIndex != pick) { bool lb = Loading; Loading = true; cScale.SelectedIndex = pick; Loading = lb; }
        }

        private static string[] DwgUnitNames()
        {
            // Same order as DwgUnitKeys: the chosen index selects the key sent to the renderer.
            return new[] { "As saved in the file (recommended)", "Millimeters", "Centimeters", "Decimeters",
                                           "Meters", "Inches", "Feet" };
        }

        private static string[] DwgUnitKeys()
        {
            return new[] { "Default", "Millimeter", "Centimeter", "Decimeter", "Meter", "Inch", "Foot" };
        }

        private static bool IsDwg(string f)
        {
            return !string.IsNullOrEmpty(f) && (f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase));
        }

        private string DwgUnit()
        {
            int i = cDwgUnits != null ? cDwgUnits.SelectedIndex : 0;
            string[] keys = DwgUnitKeys();
            // An index out of range, including -1 for no selection, falls back to the file's own
            // units.
            return keys[i >= 0 && i < keys.Length ? i : 0];
        }

        private void DropPlan(string f)
        {
            if (busy) return;
            file = f; LoadPlan();
        }

        // An AutoCAD file, drawn to a picture with its true size in metres.
        private bool TryDwg()
        {
            // Returns true for any DWG/DXF path, whether or not rendering works, so LoadPlan stops
            // there; false for every other file.
            if (!IsDwg(file)) return false;
            Cursor = Cursors.WaitCursor;
            try
            {
                double mpp, bw, bd;
                // The renderer also reports metres per rendered pixel and the building's width and
                // depth in metres.
                Bitmap b = PlanTo3DService.RenderDwg(file, DwgUnit(), out mpp, out bw, out bd);
                if (plan != null) plan.Dispose();
                if (hiRes != null) hiRes.Dispose();
                plan = Prepare(b);
                double ks = Math.Min(1.0, 3400d / Math.Max(b.Width, b.Height));
                hiRes = new Bitmap(Math.Max(1, (int)(b.Width * ks)), Math.Max(1, (int)(b.Height * ks)));
                using (Graphics g = Graphics.FromImage(hiRes))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(b, 0, 0, hiRes.Width, hiRes.Height);
                }
                // PaperOf is not called here, so its resets are repeated; a DWG has no print size.
                paperM = 0; hasA = hasB = false; pickStage = 0;
                // Converts metres per rendered pixel into metres per plan pixel. Example: 0.005 m
                // per pixel on a 4000 px render read at 1568 px gives about 0.0128.
                dwgM = mpp * b.Width / plan.Width;
                dwgW = bw; dwgD = bd;
                b.Dispose();
                reading = null;
                build = null;
                // Cleared so the next Scale call runs AutoScale again.
                scaleSeen = null;
                if (cScale.SelectedIndex != 4) cScale.SelectedIndex = 4;
                lblFile.Text = Path.GetFileName(file) + "   ·   AutoCAD, " + bw.ToString("0.00") + " × " + bd.ToString("0.00") + " m";
                Info.Text = "Click \"Read the plan\".";
                ScaleUi();
                Redraw();
            }
            catch (Exception ex)
            {
                lblFile.Text = "Could not open the AutoCAD file: " + ex.Message;
                Log.Write("plan to 3D dwg: " + ex.Message);
            }
            finally { Cursor = Cursors.Default; }
            return true;
        }

        /// <summary>
        /// Renders the file again only to learn the new metres per pixel; plan is kept, so an
        /// existing reading stays valid and is rebuilt at the new scale.
        /// </summary>
        private void DwgUnitsChanged(object sender, EventArgs e)
        {
            if (!IsDwg(file) || plan == null) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                double mpp, bw, bd;
                using (Bitmap b = PlanTo3DService.RenderDwg(file, DwgUnit(), out mpp, out bw, out bd))
                    dwgM = mpp * b.Width / plan.Width;
                dwgW = bw; dwgD = bd;
                lblFile.Text = Path.GetFileName(file) + "   ·   AutoCAD, " + bw.ToString("0.00") + " × " + bd.ToString("0.00") + " m";
                if (cScale.SelectedIndex != 4) cScale.SelectedIndex = 4;
                if (reading != null) { Rebuild(); Redraw(); }
                ScaleUi();
            }
            catch (Exception ex) { lblFile.Text = "Could not read the AutoCAD units: " + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }

        // Show only what the chosen scale mode needs, so the box stays uncluttered.
        private void ScaleUi()
        {
            if (nScaleN == null || cScale == null || lblPaper == null) return;
            int k = cScale.SelectedIndex;
            Vis(nScaleN, k == 2);
            Vis(nDist, k == 3);
            Vis(btnPick, k == 3);
            // The typed width shows for modes 0 and 1 only.
            Vis(nWidth, k < 2);
            Vis(cDwgUnits, dwgM > 0);
            string msg = "";
            if (k == 4) msg = dwgM > 0
                ? "AutoCAD drawing: true size from the file itself (" + dwgW.ToString("0.00") + " × " + dwgD.ToString("0.00") + " m in all). If that size is wrong, choose the units it was drawn in."
                : "Choose an AutoCAD DWG or DXF file for this.";
            else if (k == 2) msg = paperM > 0
                ? "Sheet: " + SheetText() + ". Type the scale written on the drawing (100 for 1:100): every wall comes out at its true size."
                : "This file has no print size (a screenshot or a photo). Choose \"Two points\" - it is exact on any picture.";
            else if (k == 3)
            {
                if (pickStage == 1) msg = "Click the first point on the plan (the end of a wall or of a dimension line).";
                else if (pickStage == 2) msg = "Now click the second point.";
                else if (!hasA || !hasB) msg = "Press the button, click the two ends of a length you know, then type that length. Zoom in first for an exact click.";
                else msg = "Two points picked, " + PickDist().ToString("0") + " px apart. Type their real distance.";
            }
            else if (paperM > 0 && reading != null && reading.HasScale)
                msg = "On this sheet (" + SheetText() + ") that dimension means a drawing scale of about 1 : " + (reading.ReadScale / paperM).ToString("0") + ".";
            // The label is only assigned when its text differs.
            if (lblPaper.Text != msg) lblPaper.Text = msg;
        }

        // Where the scale stands now, and how big the building comes out.
        private void ScaleLabel()
        {
            ScaleUi();
            if (build != null && cScale != null && nScaleN != null)
            {
                string tail = "\nThe building: " + build.Width.ToString("0.00") + " × " + build.Depth.ToString("0.00") + " m";
                // Only the exact modes with their inputs present replace the text Rebuild wrote;
                // otherwise it stays.
                if (cScale.SelectedIndex == 4 && dwgM > 0)
                    lblScale.Text = "AutoCAD units - true size." + tail;
                else if (cScale.SelectedIndex == 2 && paperM > 0)
                    lblScale.Text = "Drawing scale 1 : " + nScaleN.Value.ToString("0") + " - true size." + tail;
                else if (cScale.SelectedIndex == 3 && hasA && hasB && PickDist() > 2)
                    lblScale.Text = "From your two points: " + nDist.Value.ToString("0.00") + " m - true size." + tail;
                if (Preview != null) Preview.Invalidate();              // the tape between the points
            }
        }

        // ---- picking the two points ----

        private void PickStart()
        {
            if (plan == null) { Info.Text = "Choose the plan first."; return; }
            // Clears both points and moves to stage 1 in mode 3; the next preview clicks go to
            // ScalePick.
            pickStage = 1; hasA = false; hasB = false;
            if (cScale.SelectedIndex != 3) cScale.SelectedIndex = 3;
            ScaleUi();
            Preview.Invalidate();
        }

        // The click that places the points. Returns true if it took the click.
        private bool ScalePick(MouseEventArgs e)
        {
            if (pickStage == 0 || plan == null || e.Button != MouseButtons.Left || vk <= 0) return false;
            // Back through the zoom, to where the plan really is.
            double cx = Preview.Width / 2.0, cy = Preview.Height / 2.0;
            double z = ViewZoom > 0 ? ViewZoom : 1;
            // The view draws a point at centre + (x − centre) × zoom + pan; this undoes that, then
            // vox and vk take it to plan pixels.
            double px = cx + (e.X - cx - ViewPan.X) / z;
            double py = cy + (e.Y - cy - ViewPan.Y) / z;
            PointF p = new PointF((float)((px - vox) / vk), (float)((py - voy) / vk));
            // A new first point always discards the second.
            if (pickStage == 1) { pickA = p; hasA = true; hasB = false; pickStage = 2; }
            else
            {
                pickB = p; hasB = true;
                // Under 3 px the second point is dropped and the picker stays at stage 2 for
                // another click.
                if (PickDist() < 3) { hasB = false; }       // too close to be a real length
                else pickStage = 0;
            }
            ScaleUi();
            Preview.Invalidate();
            // With both points placed and a reading present, the build is redone at the new scale.
            if (hasA && hasB && reading != null) { Rebuild(); Redraw(); }
            // True even for a rejected second point, so that click does not also select anything.
            return true;
        }

        // A plan point back to the screen, for drawing the line between the two.
        private PointF PickOnScreen(PointF p)
        {
            // The reverse of ScalePick: plan pixels to the fitted view, then zoom about the centre
            // and add the pan.
            double x = vox + p.X * vk, y = voy + p.Y * vk;
            double cx = Preview.Width / 2.0, cy = Preview.Height / 2.0;
            double z = ViewZoom > 0 ? ViewZoom : 1;
            return new PointF((float)(cx + (x - cx) * z + ViewPan.X), (float)(cy + (y - cy) * z + ViewPan.Y));
        }

        private void ScalePaint(object sender, PaintEventArgs e)
        {
            // Drawn only in mode 3 with at least one point placed.
            if (plan == null || cScale == null || cScale.SelectedIndex != 3 || (!hasA && !hasB)) return;
            try
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Color.FromArgb(0, 110, 255), 2f))
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(0, 110, 255)))
                using (Pen ring = new Pen(Color.White, 2f))
                {
                    PointF a = PickOnScreen(pickA);
                    if (hasA && hasB)
                    {
                        PointF b = PickOnScreen(pickB);
                        g.DrawLine(pen, a, b);
                        g.FillEllipse(dot, b.X - 5, b.Y - 5, 10, 10); g.DrawEllipse(ring, b.X - 5, b.Y - 5, 10, 10);
                        // The label shows the typed distance, not the measured pixels.
                        string len = nDist.Value.ToString("0.00") + " m";
                        using (Font f = new Font("Segoe UI Semibold", 9f))
                        {
                            SizeF sz = g.MeasureString(len, f);
                            float tx = (a.X + b.X) / 2 - sz.Width / 2, ty = (a.Y + b.Y) / 2 - sz.Height - 4;
                            using (SolidBrush tag = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                                g.FillRectangle(tag, tx - 3, ty - 1, sz.Width + 6, sz.Height + 2);
                            g.DrawString(len, f, dot, tx, ty);
                        }
                    }
                    // The first point is drawn last, over the end of the line.
                    if (hasA)
                    {
                        g.FillEllipse(dot, a.X - 5, a.Y - 5, 10, 10); g.DrawEllipse(ring, a.X - 5, a.Y - 5, 10, 10);
                    }
                }
            }
            catch { }
        }
    }
}
