/*
 * Lets the user find a place, draw a land outline over live map tiles, add annotation shapes and
 * pick what to import and which materials to use. Everything is collected into the shared
 * SiteSession S. The constructor builds the card sections, fills them from S while Loading is set,
 * and wires the sketch canvas and its toolbar. ShapesChanged turns the first closed drawing made
 * in land mode into S.Land and records every other shape as a note. Fetch downloads site data on a
 * worker thread and hands the result back through BeginInvoke; Draw then renders the board, one
 * diagram or the fact rows from S.Data, reusing a cached board while its key is unchanged. Keep
 * copies the controls into S and must run before S is read, which is why Fetch, MakeBoard, Draw,
 * OnAccept and Save all call it first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Site from Map. A toolbar over the map holds arrows for the entrance, the wind,
    /// the sun, a view, noise or parking, and also zones, lines and labels. Each is picked and
    /// styled like a drawing. Beside the map are the settings for what comes into Revit.</summary>
    public class SiteDialog : DialogBase
    {
        /// <summary>
        /// The session shared with the caller. The constructor puts a new session here when none is
        /// passed, so the rest of the class never checks S for null.
        /// </summary>
        public readonly SiteSession S;
        /// <summary>
        /// The drawing surface with the map painted behind it; the shapes on it are the user's
        /// notes, which are copied into S.Notes.
        /// </summary>
        readonly SketchCanvas canvas = new SketchCanvas();
        readonly MapTiles tiles = new MapTiles();
        StudyToolbar bar;
        /// <summary>
        /// One row per study, index for index with S.Studies; its ItemCheck handler writes each
        /// tick straight back into S.Studies.
        /// </summary>
        readonly CheckedListBox studies;
        /// <summary>
        /// Set while SyncNote writes the selected shape's name into tNote, so that the TextChanged
        /// handler does not write the same text back into the shape.
        /// </summary>
        bool syncing;
        /// <summary>
        /// busy stops a second Fetch while one is running. landMode makes the next closed drawing
        /// become the land. lineMode marks shapes drawn with the line tool so they get profile 3.
        /// </summary>
        bool busy, landMode, lineMode;
        /// <summary>
        /// How many canvas shapes have already been handled; ShapesChanged treats every index from
        /// known upward as new and then moves known to the current count.
        /// </summary>
        int known;
        Label status, landLbl, usesLbl;
        Control bBuyUses;
        ComboBox cView, cStyle;
        NumericUpDown nLat, nLon, nRadius, nFade, nArrow, nMargin, nStreetT;
        TextBox tSearch, tName, tFolder, tNote;
        CheckBox chkPdf, chkJpg, chkPng, chkHtml, chkEach, chkRevit, chkOpen;
        CheckBox chkTerrain, chkBoundary, chkBuildings, chkRoads, chkLocation, chkReal;
        CheckBox chkTrees, chkRoadSurf, chkKeepEmpty, chkWater;
        ComboBox cMatGround, cMatStreet, cMatPath, cMatBuilding, cMatWater;
        /// <summary>The project's materials (the page fills them in before opening).</summary>
        public static List<string> ProjectMaterials = new List<string>();
        /// <summary>Name to look (colour + texture file), read once when the dialog opens.</summary>
        public static Dictionary<string, KeyValuePair<int[], string>> ProjectLooks =
            new Dictionary<string, KeyValuePair<int[], string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>How a document-material id becomes its texture file (page wires it).</summary>
        public static Func<string, string> TextureOf;

        /// <summary>
        /// Per material name, the swatch bitmap or null. A null is stored too, so a missing or
        /// unreadable texture is not tried again on every repaint. The cache is static, so it is
        /// shared by every dialog.
        /// </summary>
        static readonly Dictionary<string, Bitmap> swatchCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Always the first entry of each material list. Index 0 means keep the default colours,
        /// and Keep stores it as an empty material name.
        /// </summary>
        const string DefMat = "Pelvatra (default colours)";

        protected override bool WidePreview { get { return true; } }
        protected override bool SnapshotControls { get { return false; } }

        // ----- the swatches: each material with its own texture, or its own colour
        void Swatches(ComboBox c, Color pelvatra)
        {
            // Variable owner draw lets MeasureItem give the drop-down rows more height than the
            // closed box.
            c.DrawMode = DrawMode.OwnerDrawVariable; c.ItemHeight = 18; c.DropDownWidth = 340; c.MaxDropDownItems = 12;
            // Index -1 is the closed box with nothing selected and keeps 18 px; every list row is
            // 38 px tall so its swatch can be large.
            c.MeasureItem += (o, e) => { e.ItemHeight = e.Index < 0 ? 18 : 38; };
            c.DrawItem += (o, e) =>
            {
                e.DrawBackground();
                if (e.Index >= 0)
                {
                    string name = Convert.ToString(c.Items[e.Index]);
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    // The swatch's size comes from the row height. In the 18 px closed box h =
                    // max(10, 18-4) = 14, giving a 28×14 swatch. In a 38 px list row h = 38-8 =
                    // 30, giving a 48×30 swatch.
                    bool dropped = (e.State & DrawItemState.ComboBoxEdit) != 0;   // the closed box: a wider swatch
                    int h = Math.Max(10, e.Bounds.Height - (dropped ? 4 : 8));
                    var sw = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + (e.Bounds.Height - h) / 2,
                                           dropped ? h * 2 : h + 18, h);
                    var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The default entry never looks for a texture; it always shows the colour
                    // passed in as pelvatra.
                    Bitmap sample = e.Index == 0 ? null : SwatchOf(name);
                    if (sample != null) g.DrawImage(sample, sw);            // THE material's own look
                    else
                    {
                        // Without a texture, a project material with a known look is filled with
                        // its RGB from Key[0..2]; the default entry and unknown names keep the
                        // colour passed in.
                        Color col = pelvatra;                                 // the default colour, or the material's own
                        KeyValuePair<int[], string> look;
                        if (e.Index > 0 && ProjectLooks.TryGetValue(name, out look))
                            col = Color.FromArgb(look.Key[0], look.Key[1], look.Key[2]);
                        using (var b = new SolidBrush(col)) g.FillRectangle(b, sw);
                    }
                    using (var p = new Pen(Color.FromArgb(120, 0, 0, 0))) g.DrawRectangle(p, sw);
                    // The name is drawn to the right of the swatch and cut with an ellipsis when
                    // the row is too narrow. NoPrefix keeps an ampersand in a material name from
                    // being read as a mnemonic.
                    TextRenderer.DrawText(g, name, e.Font,
                        new Rectangle(sw.Right + 8, e.Bounds.Y, e.Bounds.Right - sw.Right - 10, e.Bounds.Height),
                        Readable(sel ? SystemColors.HighlightText : c.ForeColor, e.BackColor),
                        TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            };
        }

        // ----- what a material looks like: its texture file - read once, cached
        static Bitmap SwatchOf(string name)
        {
            Bitmap b;
            // A hit returns the stored value, including a stored null, so a failed texture is not
            // read again.
            if (swatchCache.TryGetValue(name, out b)) return b;
            b = null;
            string file = null;
            KeyValuePair<int[], string> look;
            if (ProjectLooks.TryGetValue(name, out look) && !string.IsNullOrEmpty(look.Value))
            {
                file = look.Value;
                // A look starting with "id:" names a document material. The rest of the string is
                // handed to TextureOf to get a file path; if TextureOf is not wired or throws, no
                // texture is used.
                if (file.StartsWith("id:"))                                  // a document material
                    try { file = TextureOf != null ? TextureOf(file.Substring(3)) : null; }
                    catch { file = null; }
            }
            if (!string.IsNullOrEmpty(file))
                try
                {
                    // The image is opened only long enough to copy a patch into a fixed 96×48
                    // bitmap, so no file handle stays open after the cache entry is made.
                    using (var img = Image.FromFile(file))
                    {
                        b = new Bitmap(96, 48);
                        using (var g = Graphics.FromImage(b))                 // cover + center crop
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // Fills the 96×48 swatch and then zooms in 1.6 times, so it shows a
                            // central patch instead of the whole texture. For a 400×200 image, z =
                            // max(0.24, 0.24) × 1.6 = 0.384, and the source patch is 250×125
                            // starting at (75, 37.5).
                            float z = Math.Max(96f / img.Width, 48f / img.Height) * 1.6f; // a patch, zoomed in
                            float sw = 96f / z, sh = 48f / z;
                            g.DrawImage(img, new Rectangle(0, 0, 96, 48),
                                new RectangleF((img.Width - sw) / 2f, (img.Height - sh) / 2f, sw, sh),
                                GraphicsUnit.Pixel);
                        }
                    }
                }
                catch { b = null; }
            // Success or failure, the result is stored under the name, so each material's file is
            // read at most once per session.
            swatchCache[name] = b;
            return b;
        }

        /// <summary>Reads the uses left in the background and shows them.</summary>
        void ReadUses()
        {
            // SiteCredits.Refresh may wait on the network, so it runs on a background thread. The
            // label is updated on the UI thread, and only if the dialog still has a handle.
            new System.Threading.Thread(() =>
            {
                string err = SiteCredits.Refresh();
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            // The dialog can close between BeginInvoke and the delegate running,
                            // so disposal is checked again before any control is touched.
                            if (IsDisposed) return;
                            if (err != null)
                            {
                                usesLbl.Text = Loc.T("Your uses could not be read now (internet?). They are checked again when you bring the site in.");
                                return;
                            }
                            // With zero uses left, a hint about buying more is added after the
                            // text showing the uses left.
                            usesLbl.Text = SiteCredits.Unlimited ? Loc.T("Unlimited on this computer.")
                                : SiteCredits.LeftText + (SiteCredits.Left == 0 ? "  ·  " + Loc.T("buy 5 more to bring a site into Revit") : "");
                            // The buy button shows only when uses are limited and SiteCredits
                            // reports that buying is possible.
                            bBuyUses.Visible = !SiteCredits.Unlimited && SiteCredits.CanBuy;
                        }));
                }
                catch { }
            }) { IsBackground = true, Name = "Pelvatra site uses" }.Start();
        }

        void BuyUses()
        {
            // After a successful purchase the count is read again, so the label and the button
            // reflect it.
            if (SiteCredits.Buy(this)) ReadUses();
        }

        public string PickWhat = "";

        /// <summary>
        /// revitLat and revitLon default to NaN when the Revit project has no location; the "Revit
        /// project location" button then does nothing.
        /// </summary>
        public SiteDialog(SiteSession session, string revitPlace, double revitLat = double.NaN, double revitLon = double.NaN)
            : base("Site from Map", "Find the place on a real map, draw the land and bring it into Revit: the terrain with its ground levels, the land outline, the buildings around as masses and the roads",
                   "Bring it into Revit", null)
        {
            S = session ?? new SiteSession();

            var view = Section("1 · Map");
            // Index 0 is the map, 1 the board, 2 a single diagram and 3 the fact list. The
            // selector is hidden, so only code changes it (StartLand, GoTo, Fetch).
            cView = Combo(view, "Show", new[] { "The map (draw the land and your notes)", "The board", "One drawing...", "The 33 facts" }, true);
            cStyle = Combo(view, "Map", MapTiles.StyleNames, true);
            nFade = Num(view, "Map strength (%)", 10, 100, 0, 5);
            Vis(cView, false);

            var where = Section("2 · Place");
            tSearch = AddRow(where, new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) }, 26, "Find a place (city, address, landmark)");
            // When the project location exists it replaces the current place, with the same
            // confirmation as a search.
            Buttons(where, "Find it", Find, "Revit project location", () => { if (!double.IsNaN(revitLat)) GoTo(revitLat, revitLon, revitPlace, true); });
            nLat = Num(where, "Latitude (°)", -90, 90, 5, 0.0001m);
            nLon = Num(where, "Longitude (°)", -180, 180, 5, 0.0001m);
            Button(where, "Go to these coordinates", () => GoTo((double)nLat.Value, (double)nLon.Value, null, true), false);
            status = Note(where, Loc.T("Search a place, then draw the land on the map with a rectangle or by points."), 40);

            var landSec = Section("3 · The land");
            Buttons(landSec, "Draw a rectangle", () => StartLand(SketchTool.Rectangle), "Draw by points", () => StartLand(SketchTool.Polyline));
            Buttons(landSec, "Zoom to the land", ZoomLand, "Clear the land", () => { S.Land.Clear(); ShowLand(); Changed(); });
            landLbl = Note(landSec, "", 34);
            // Hidden but still used: Keep stores it as S.Radius and Fetch sends it as the study
            // radius.
            nRadius = Num(landSec, "Study area around it (m)", 150, 1500, 0, 50);
            Vis(nRadius, false);

            var usesSec = Section("4 · Your Site from Map uses");
            usesLbl = Note(usesSec, Loc.T("Reading your uses..."), 34);
            Note(usesSec, Loc.T("Each site brought into Revit uses one. Your plan includes 5 free uses; after that, 5 more uses cost $5 (one payment)."), 48);
            bBuyUses = Button(usesSec, "Buy 5 more uses ($5)", BuyUses, false);
            // The uses are read after the form is shown, so that the handle the worker's
            // BeginInvoke needs already exists.
            Shown += (a, b) => ReadUses();

            var what = Section("5 · Studies on the board");
            // The hidden sections still hold live controls. Keep reads their values into S, and
            // Save uses them.
            what.Visible = false;
            studies = AddRow(what, new CheckedListBox { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, IntegralHeight = false, Font = new Font("Segoe UI", 9f) }, 250);
            // The first 16 board titles, numbered 01 to 16 and ticked from S.Studies.
            for (int i = 0; i < 16; i++) studies.Items.Add((i + 1).ToString("00") + "  " + Loc.T(SiteBoard.Titles[i]), S.Studies[i]);
            // ItemCheck fires before the list updates its check state, so e.NewValue is stored and
            // Changed is posted to run afterwards. Clearing boardKey forces MakeBoard to rebuild.
            studies.ItemCheck += (o, e) => { S.Studies[e.Index] = e.NewValue == CheckState.Checked; boardKey = null; BeginInvoke(new MethodInvoker(Changed)); };
            Buttons(what, "All", () => SetAll(true), "None", () => SetAll(false));

            var notes = Section("6 · Your notes on the map");
            notes.Visible = false;
            Note(notes, Loc.T("Use the bar over the map: arrows (entrance, wind, sun, views, noise...), zones, lines and labels. Select one to move, turn, size, recolour or delete it."), 48);
            tNote = AddRow(notes, new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) }, 26, "Text of the selected note");
            nArrow = Num(notes, "Arrow width (m)", 0.5m, 60, 1, 0.5m);
            // Typing renames the selected shape. Writes from SyncNote or during loading are
            // ignored, so they do not loop back into the shape.
            tNote.TextChanged += (a, b) => { if (!syncing && !Loading) canvas.EditSelected(sh => sh.Name = tNote.Text); };

            var upload = Section("7 · Data");
            upload.Visible = false;

            var revit = Section("8 · What comes into Revit");
            chkTerrain = Check(revit, "Terrain with its ground levels");
            chkBoundary = Check(revit, "The land outline (model lines)");
            chkBuildings = Check(revit, "Buildings around (masses, real heights)");
            chkRoads = Check(revit, "The streets");
            chkRoadSurf = Check(revit, "Streets cut into the terrain (material, thickness)");
            // Road surfaces are forced on and the box is hidden; Keep always writes RoadSurfaces =
            // true whatever this box shows.
            chkRoadSurf.Checked = true;                            // on by default: streets are terrain
            chkRoadSurf.Visible = false;
            nStreetT = Num(revit, "Street thickness (m)", 0.02m, 2, 2, 0.05m);
            chkWater = Check(revit, "The sea, lakes and rivers (water material, cut into the terrain)");
            chkTrees = Check(revit, "Trees (single trees, rows, parks, woods)");
            chkKeepEmpty = Check(revit, "Leave my land empty (nothing on it)");
            chkLocation = Check(revit, "Set the project's location to this place");
            chkReal = Check(revit, "Heights above sea level");
            nMargin = Num(revit, "Ground around the land (m)", 0, 500, 0, 10);
            Note(revit, Loc.T("Everything is cut at this edge: the land plus the ground around it, in the land's own shape."), 34);

            var mats = Section("9 · Materials");
            // The default entry goes first so that index 0 means no project material; the
            // project's names follow in their given order.
            var matNames = new List<string> { DefMat };
            matNames.AddRange(ProjectMaterials);
            var matList = matNames.ToArray();
            cMatGround = Combo(mats, "Ground (terrain)", matList, true);
            cMatStreet = Combo(mats, "Streets", matList, true);
            cMatPath = Combo(mats, "Footpaths", matList, true);
            cMatBuilding = Combo(mats, "Buildings around", matList, true);
            cMatWater = Combo(mats, "Sea, lakes and rivers", matList, true);
            // Each list gets its own fallback colour, shown for the default entry and for
            // materials that have neither a texture nor a known colour.
            Swatches(cMatGround, Color.FromArgb(214, 196, 160));
            Swatches(cMatStreet, Color.FromArgb(SiteImport.StreetRgb[0], SiteImport.StreetRgb[1], SiteImport.StreetRgb[2]));
            Swatches(cMatPath, Color.FromArgb(196, 188, 174));
            Swatches(cMatBuilding, Color.FromArgb(238, 235, 228));
            Swatches(cMatWater, Color.FromArgb(SiteImport.WaterRgb[0], SiteImport.WaterRgb[1], SiteImport.WaterRgb[2]));
            Note(mats, Loc.T("Pick any material of this project, or keep Pelvatra's colours (beige ground, black streets, blue water)."), 40);
            Note(revit, Loc.T("Ground levels: open terrain model (about 5 to 10 m detail). Buildings and roads: OpenStreetMap. Free, no account."), 46);

            var save = Section("10 · Save the board");
            save.Visible = false;
            tName = AddRow(save, new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) }, 26, "Project name on the board");
            tFolder = AddRow(save, new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9f) }, 26, "Folder");
            Button(save, "Choose the folder...", () =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = tFolder.Text }) if (d.ShowDialog(this) == DialogResult.OK) tFolder.Text = d.SelectedPath;
            }, false);
            chkPdf  = Check(save, "PDF");
            chkJpg  = Check(save, "JPEG picture");
            chkPng  = Check(save, "PNG picture");
            chkHtml = Check(save, "Web page (HTML)");
            chkEach = Check(save, "Each drawing as its own picture");
            chkRevit = Check(save, "Put the board in a drafting view in Revit");
            chkOpen = Check(save, "Open it when it is saved");

            // the sketch surface: the same toolbar the board's studies use
            canvas.Dock = DockStyle.Fill;
            // The canvas shares the preview's parent and is brought to the front, so it covers
            // that area while the map view is active.
            Preview.Parent.Controls.Add(canvas);
            bar = new StudyToolbar(canvas, true);
            Preview.Parent.Controls.Add(bar);
            canvas.BringToFront();
            // Panning on empty space, no snapping, grid or dimensions, and a very small minimum
            // scale, so the user can zoom out far over the map.
            canvas.ShowGrid = false; canvas.PanOnEmpty = true; canvas.MinScale = 0.004; canvas.Snap = false; canvas.ShowDims = false;
            canvas.Back = Color.FromArgb(236, 234, 228);
            canvas.Ink = Color.FromArgb(30, 30, 30); canvas.Accent = Color.FromArgb(214, 60, 50);
            // real map behind the drawing, on the same local-meters world,
            // so the notes line up with what Revit will receive.
            canvas.Overlay = (g, toS) =>
            {
                tiles.Style = S.MapStyle;
                tiles.Fade = (float)S.MapFade;
                tiles.Lat0 = S.Lat0;
                tiles.Lon0 = S.Lon0;
                tiles.Draw(g, toS, canvas.ToWorld, canvas.ClientSize, canvas.PixelsPerMeter);
            };
            // tiles come in from the network: repaint what arrived
            tiles.Arrived = () => { try { if (IsHandleCreated) BeginInvoke(new MethodInvoker(canvas.Invalidate)); } catch { } };
            canvas.PaintShape = PaintNote;
            // Returns null for every shape, so the canvas adds no labels of its own; notes are
            // painted by PaintNote.
            canvas.LabelFor = (s, i) => null;
            canvas.StampMaker = MakeStamp;                         // arrows, zones, labels: any point leads
            canvas.ShapesChanged += ShapesChanged;
            canvas.SelectionChanged += SyncNote;
            // Keeps the view centre (in world metres) and the scale in S; the Shown handler
            // restores both with LookAt when the dialog opens again.
            canvas.ViewChanged += () => { S.ViewCentre = canvas.ToWorld(new Point(canvas.Width / 2, canvas.Height / 2)); S.ViewScale = canvas.PixelsPerMeter; };
            bar.ToolPicked += k =>
            {
                // Picking any tool cancels a pending "draw the land", so the next shape stays a
                // note.
                landMode = false;                              // nothing "the land" while switching tools
                switch (k)
                {
                    case "select": canvas.Tool = SketchTool.Select; break;
                    case "rect": canvas.Tool = SketchTool.Rectangle; break;
                    case "circle": canvas.Tool = SketchTool.Circle; break;
                    case "poly": canvas.Tool = SketchTool.Polyline; break;
                    // Lines and polygons both use the polyline tool; only lineMode tells them
                    // apart later in ShapesChanged.
                    case "line": canvas.Tool = SketchTool.Polyline; break;
                    case "spline": canvas.Tool = SketchTool.Spline; break;
                    case "free": canvas.Tool = SketchTool.Freehand; break;
                    // Any key not listed above is a symbol from the bar; the canvas then calls
                    // MakeStamp to build its shapes at the click point.
                    default: canvas.Tool = SketchTool.Stamp; break;          // a picked symbol
                }
                lineMode = k == "line";   // a line takes normally and becomes a model line
                canvas.Cursor = canvas.Tool == SketchTool.Select ? Cursors.Default : Cursors.Cross;
            };
            bar.Current = "select";
            canvas.Tool = SketchTool.Select;

            // In this class only SwitchView shows the toolbar and preview again.
            bar.Visible = false; Preview.Visible = false;

            // While Loading is true, the handlers here that test it (the note text) ignore the
            // values being filled in from S.
            Loading = true;
            cView.SelectedIndex = 0;                       // the toggle above the map: the map, ready to draw on
            // The stored style is clamped to the first three entries, so a bad saved value still
            // selects a valid map.
            cStyle.SelectedIndex = Math.Max(0, Math.Min(2, S.MapStyle));
            // S keeps the fade as a fraction and the control shows percent: 0.6 appears as 60.
            Set(nFade, S.MapFade * 100);
            Set(nLat, S.Lat0); Set(nLon, S.Lon0); Set(nRadius, S.Radius); Set(nArrow, S.ArrowWidth); Set(nMargin, S.ImportMargin);
            tName.Text = S.Project;
            // With no saved folder, a "Site analysis" folder under My Documents is proposed.
            tFolder.Text = S.Folder.Length > 0 ? S.Folder : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelvatra", "Site analysis");
            chkPdf.Checked = S.SavePdf; chkJpg.Checked = S.SaveJpg; chkPng.Checked = S.SavePng; chkHtml.Checked = S.SaveHtml;
            chkEach.Checked = S.SaveEach; chkRevit.Checked = S.BoardInRevit; chkOpen.Checked = S.OpenAfter;
            // An empty name, or a material no longer in the project, falls back to index 0, the
            // default colours.
            Action<ComboBox, string> setMat = (c, n) =>
            { int i = !string.IsNullOrEmpty(n) ? c.Items.IndexOf(n) : 0; c.SelectedIndex = i >= 0 ? i : 0; };
            setMat(cMatGround, S.MatGround); setMat(cMatStreet, S.MatStreet); setMat(cMatPath, S.MatPath);
            setMat(cMatBuilding, S.MatBuilding); setMat(cMatWater, S.MatWater);
            chkTerrain.Checked = S.ImportTerrain; chkBoundary.Checked = S.ImportBoundary; chkBuildings.Checked = S.ImportBuildings;
            chkRoads.Checked = S.ImportRoads; chkRoadSurf.Checked = true;
            chkTrees.Checked = S.ImportTrees; chkWater.Checked = S.ImportWater; chkKeepEmpty.Checked = S.KeepLandEmpty;
            Set(nStreetT, S.StreetThickness);
            chkLocation.Checked = S.ImportLocation; chkReal.Checked = S.RealHeights;
            // Notes start empty on each opening. known is then set to the canvas's current count,
            // so shapes already there are not treated as new.
            S.Notes.Clear();                               // notes are made here, on this page: start clean
            known = canvas.Shapes.Count;
            Loading = false;
            ShowLand();
            // Attached after loading, so the initial selection above does not call SwitchView.
            // Resetting shown means "One drawing..." asks again which diagram to show.
            cView.SelectedIndexChanged += (a, b) => { shown = -1; SwitchView(); };
            Shown += (a, b) => { canvas.LookAt(S.ViewCentre, S.ViewScale); };

            UpdateStatus();
        }

        // ---------------------------------------------------------------- the land

        void SetAll(bool on) { for (int i = 0; i < 16; i++) studies.SetItemChecked(i, on); }

        /// <summary>The status strip: what is there: land, notes, data.</summary>
        void UpdateStatus()
        {
            // The land counts only with 3 or more points. Its area is the absolute signed area, so
            // the winding order does not matter; for example 12345.6 is shown as "12,346 m²".
            SelectStatus(
                (S.Land.Count >= 3 ? "✓  " + Loc.T("Land") + "  ·  " + Math.Abs(SketchModel.SignedArea(S.Land)).ToString("#,0") + " m²"
                                      + (S.PlaceName.Length > 0 ? "  ·  " + S.PlaceName : "") : Loc.T("Draw the land on the map (rectangle or points)")),
                S.Land.Count >= 3);
        }
        /// <summary>The land's own state for one study's before/after: its outline.</summary>
        protected override string ExtraState()
        {
            // Writes the outline as "x,y;x,y;..." in invariant culture with up to three decimals,
            // e.g. "0,0;20.5,0;20.5,30". RestoreExtra reads this format.
            var sb = new System.Text.StringBuilder();
            foreach (Pt2 p in S.Land)
            { if (sb.Length > 0) sb.Append(';'); sb.Append(p.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(p.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); }
            return sb.ToString();
        }
        protected override void RestoreExtra(string state)
        {
            var pts = new List<Pt2>();
            // An empty state gives no land. Any pair that is not exactly two parseable numbers is
            // skipped, and the remaining points are kept.
            if (!string.IsNullOrEmpty(state))
                foreach (string p in state.Split(';'))
                {
                    string[] c = p.Split(',');
                    double x, y;
                    if (c.Length == 2 && double.TryParse(c[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                                      && double.TryParse(c[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
                        pts.Add(new Pt2(x, y));
                }
            S.Land = pts; ShowLand();
        }

        /// <summary>delete / backspace: the selected drawing on this page.</summary>
        protected override bool DeleteSelected()
        {
            // A selected note is deleted first; only with nothing selected does Delete clear the
            // whole land.
            if (canvas.Selected >= 0) { canvas.DeleteSelected(); return true; }
            if (S.Land.Count > 0) { S.Land.Clear(); ShowLand(); return true; }
            return false;
        }

        /// <summary>Shows the land as the canvas background with its area and perimeter.
        /// The area is never written inside it.</summary>
        void ShowLand()
        {
            // Fewer than three points means no background outline, matching the 3-point rule used
            // elsewhere.
            canvas.Background = S.Land.Count >= 3 ? new List<List<Pt2>> { S.Land } : new List<List<Pt2>>();
            canvas.BackgroundLabel = Loc.T("Land");
            if (landLbl != null)
            {
                // The modulo adds the closing edge back to the first point. A 20 × 30 m rectangle
                // gives 20+30+20+30 = 100 m.
                double per = 0; for (int i = 0; i < S.Land.Count && S.Land.Count >= 3; i++) per += SketchModel.Dist(S.Land[i], S.Land[(i + 1) % S.Land.Count]);
                landLbl.Text = S.Land.Count >= 3 ? Loc.T("Area") + " " + Math.Abs(SketchModel.SignedArea(S.Land)).ToString("#,0") + " m²  ·  "
                    + Loc.T("perimeter") + " " + per.ToString("#,0") + " m" : Loc.T("No land yet: draw it on the map.");
            }
            UpdateStatus();                                // the status strip shows the state of the land
            canvas.Invalidate();
        }

        /// <summary>Picked tool: draw and it becomes the land (rectangle or the first closed outline).</summary>
        void StartLand(SketchTool t)
        {
            // Changing the index fires SwitchView, which shows the canvas so the land can be
            // drawn.
            if (cView.SelectedIndex != 0) cView.SelectedIndex = 0;        // needs the map
            landMode = true;                                              // the next drawing is the land...
            canvas.Tool = t; canvas.Cursor = Cursors.Cross;
            status.Text = Loc.T(t == SketchTool.Rectangle
                ? "Click two corners of the land on the map."
                : "Click the corners of the land; click the first one again to close.");
        }

        /// <summary>Zoom so the land fills the map, with a margin. The land stays where it is.</summary>
        void ZoomLand()
        {
            // With no land, the view returns to the origin at 0.6 pixels per metre.
            if (S.Land.Count < 3) { canvas.LookAt(new Pt2(0, 0), 0.6); return; }
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (Pt2 p in S.Land) { x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X); y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y); }
            // The bounding box is doubled and a bit more (×2.2) so the land fills about 45% of the
            // view; 10 m is the smallest extent used. For a 100 × 50 m land on an 800 × 600
            // canvas: min(800/220, 600/110) ≈ 3.64 px/m.
            double scale = Math.Min(canvas.Width / Math.Max(10, (x1 - x0) * 2.2), canvas.Height / Math.Max(10, (y1 - y0) * 2.2));
            canvas.LookAt(new Pt2((x0 + x1) / 2, (y0 + y1) / 2), scale);
        }

        void ShapesChanged()
        {
            // Only a grown shape count during land mode counts. An open drawing stays a note and
            // land mode stays on until a closed one arrives.
            if (landMode && canvas.Shapes.Count > known)                  // a finished drawing: it is the land
            {
                var drawn = canvas.Shapes[canvas.Shapes.Count - 1];
                if (drawn.Closed)
                {
                    // The closed drawing is taken off the canvas, so it becomes the land and not a
                    // note.
                    canvas.Shapes.RemoveAt(canvas.Shapes.Count - 1);
                    canvas.Selected = -1;
                    var outline = SketchModel.Outline(drawn, 1);
                    // A negative signed area means clockwise; reversing makes every stored land
                    // counter-clockwise.
                    if (SketchModel.SignedArea(outline) < 0) outline.Reverse();   // counter-clockwise, like the rest
                    S.Land = outline;
                    landMode = false;
                    canvas.Tool = SketchTool.Select; bar.Current = "select"; bar.Invalidate();
                    // Data fetched for the old outline no longer applies, so it is dropped and the
                    // board is rebuilt later.
                    S.Data = null; boardKey = null;
                    status.Text = Loc.T("Land drawn. Choose what comes into Revit, then Bring it into Revit.");
                    ShowLand();
                }
            }
            // a new bare drawing takes the toolbar's colour and its profile
            for (int i = known; i < canvas.Shapes.Count; i++)
            {
                var s = canvas.Shapes[i];
                if (s.Profile == 0 && string.IsNullOrEmpty(s.Name))
                {
                    s.Color = bar.CurrentColor;
                    s.Profile = lineMode ? 3 : (s.Closed ? 0 : 2);
                }
            }
            known = canvas.Shapes.Count;
            // A copy of the canvas list is stored, so later edits of S.Notes do not change the
            // canvas shapes list.
            S.Notes = new List<SketchShape>(canvas.Shapes);  // the notes live on this page now
            boardKey = null;
            Changed();
        }

        /// <summary>Shows the picked note in the fields; the text edits what is picked.</summary>
        void SyncNote()
        {
            // try/finally clears syncing even if setting the text throws, so later typing is not
            // ignored for good.
            syncing = true;
            try
            {
                int i = canvas.Selected;
                tNote.Text = (i >= 0 && i < canvas.Shapes.Count) ? (canvas.Shapes[i].Name ?? "") : "";
                // With no selection the text box is emptied and disabled, so typing cannot rename
                // anything.
                tNote.Enabled = i >= 0;
            }
            finally { syncing = false; }
        }

        /// <summary>Picking a symbol from the toolbar places it at a sensible size for a site
        /// plan, with its label when it has one. The text tool is a caption waiting to be typed.</summary>
        List<SketchShape> MakeStamp(Pt2 at)
        {
            // Measures pixels per metre from the screen transform itself, with a floor that avoids
            // dividing by zero. At 2 px/m a stamp is 70/2 = 35 m across.
            var a = canvas.ToScreen(new Pt2(0, 0));
            double pxm = Math.Max(1e-6, canvas.ToScreen(new Pt2(1, 0)).X - a.X);
            double size = 70 / pxm;                        // ~70 on-screen px, at any zoom
            if (bar.Current == "text")
            {
                var t = SketchShape.FromPoints(SketchKind.Circle, new List<Pt2> { at }, true);
                // The caption anchor is a dot of about 6 screen pixels, never smaller than 0.05 m.
                // Profile 4 marks it as a label.
                t.R = Math.Max(0.05, 6.0 / pxm);           // a small dot = the caption's anchor
                t.Profile = 4;
                t.Color = bar.CurrentColor;
                t.Name = Loc.T("Label");
                return new List<SketchShape> { t };
            }
            // With no symbol picked, null is returned to the canvas instead of a shape list.
            if (bar.CurrentStamp == null) return null;
            var shapes = bar.CurrentStamp.Make(at, size);
            // Symbol labels are translated when placed; unnamed parts keep their empty names.
            foreach (var s in shapes) if (s.Name.Length > 0) s.Name = Loc.T(s.Name);
            return shapes;
        }

        /// <summary>
        /// Zone drawings for all notes, reused while drawsKey, the serialized parameters, stays the
        /// same. OnChanged clears the key to force a rebuild.
        /// </summary>
        List<ZoneDraw> draws;
        string drawsKey;

        /// <summary>How a work we drew paints: through the zoning drawing of all the notes.</summary>
        bool PaintNote(Graphics g, SketchShape s, int k, PointF[] q)
        {
            // Arrow width comes from the live control, not from S, so a change shows on the next
            // paint after OnChanged.
            var zp = new ZoningParameters
            {
                Shapes = canvas.Shapes, ClipToSite = false, ShowAreas = false,
                ArrowWidth = (double)nArrow.Value, Fill = 55
            };
            // The parameters are serialized on every call and the zoning model runs again only
            // when that text differs from the last one.
            string key = SettingsStore.Serialize(zp);
            if (key != drawsKey)
            {
                // If the zoning model throws, an empty list is cached, so the notes paint nothing
                // instead of failing each repaint.
                try { draws = ZoningModel.Draw(zp); } catch { draws = new List<ZoneDraw>(); }
                drawsKey = key;
            }
            // The canvas passes the shape's index as k; a shape with no zone drawing is skipped.
            // True is returned either way.
            var d = draws.Find(x => x.Shape == k);
            if (d != null) ZoningDialog.DrawItem(g, d, canvas.ToScreen, zp.Fill);
            return true;
        }

        // ---------------------------------------------------------------- find a place

        void Find()
        {
            // An empty or blank query does nothing.
            string q = tSearch.Text.Trim();
            if (q.Length == 0) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                double lat, lon; string name;
                // The search runs on the UI thread under a wait cursor. A miss and an exception
                // each leave a different message in the status line.
                if (SiteFetch.Search(q, out lat, out lon, out name)) GoTo(lat, lon, name, true);
                else status.Text = Loc.T("Not found. Try another name, or type the coordinates.");
            }
            catch (Exception ex) { status.Text = Loc.T("No connection") + ": " + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// fresh asks for confirmation whenever a land or notes exist; cancelling leaves everything
        /// as it was.
        /// </summary>
        void GoTo(double lat, double lon, string name, bool fresh)
        {
            if (fresh && (S.Land.Count > 0 || canvas.Shapes.Count > 0))
                if (MessageBox.Show(this, Loc.T("Move to the new place? The land, your notes and the data start again there."),
                        "Pelvatra", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            S.Lat0 = lat; S.Lon0 = lon; S.PlaceName = name ?? "";
            // Local coordinates are metres from the origin (Lat0, Lon0), so moving the origin
            // clears the land, notes, data and canvas shapes together.
            S.Land.Clear(); S.Notes.Clear(); S.Data = null;
            canvas.Shapes.Clear(); known = 0; boardKey = null;
            // Loading is raised and restored around the coordinate writes, so code that tests
            // Loading ignores them.
            bool was = Loading; Loading = true; Set(nLat, lat); Set(nLon, lon); Loading = was;
            ShowLand();
            if (cView.SelectedIndex != 0) cView.SelectedIndex = 0;       // new place: the map, ready to draw
            // The new place starts at the origin at 0.6 px/m, the same view ZoomLand uses when
            // there is no land.
            canvas.LookAt(new Pt2(0, 0), 0.6);
            status.Text = "✓  " + (string.IsNullOrEmpty(name) ? lat.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "°, " +
                                                                lon.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "°" : name)
                          + "  ·  " + Loc.T("draw the land on the map");
            Changed();
        }

        /// <summary>
        /// Fetch moves the origin to the land's centroid and then downloads data for the land and
        /// radius on a worker thread.
        /// </summary>
        void Fetch()
        {
            if (busy) return;
            // Keep runs first, so S.Notes holds the canvas shapes before the origin moves.
            Keep();
            if (S.Land.Count >= 3)                         // bring everything into the land's own module:
            {                                              // the readings, the notes and the view stay aligned
                Pt2 c = SketchModel.Centroid(S.Land);
                // If the centroid is more than 1 m from the origin on either axis, its lat/lon
                // becomes the new origin. The canvas is then refilled from S.Notes, so what Rebase
                // leaves there is what the user sees.
                if (Math.Abs(c.X) > 1 || Math.Abs(c.Y) > 1)   // pull the coordinates along
                {
                    double[] ll = Geo.ToLatLon(S.Lat0, S.Lon0, c.X, c.Y);
                    S.Rebase(ll[0], ll[1]);
                    canvas.Shapes.Clear(); canvas.Shapes.AddRange(S.Notes);
                    known = canvas.Shapes.Count;
                    ShowLand(); canvas.LookAt(S.ViewCentre, canvas.PixelsPerMeter);
                    bool was = Loading; Loading = true; Set(nLat, S.Lat0); Set(nLon, S.Lon0); Loading = was;
                }
            }
            busy = true;
            // Every value the worker needs is copied on the UI thread, including a separate copy
            // of the land, so the worker never reads controls or S.Land.
            double lat = S.Lat0, lon = S.Lon0, rad = (double)nRadius.Value;
            var land = new List<Pt2>(S.Land);
            status.Text = Loc.T("Connecting...");
            var t = SafeThreads.Make(() =>
            {
                SiteRaw raw = null; string err = null;
                // Progress comes as a fraction shown as a percent, e.g. 0.42 becomes "42 %". The
                // post is wrapped in try because the form may close during the download.
                try { raw = SiteFetch.Fetch(lat, lon, rad, land, (f, what) =>
                    { try { BeginInvoke(new MethodInvoker(() => status.Text = (f * 100).ToString("0") + " %  ·  " + Loc.T(what))); } catch { } }); }
                catch (Exception ex) { err = ex.Message; }
                try { BeginInvoke(new MethodInvoker(() =>
                {
                    // busy is cleared on the UI thread. If BeginInvoke itself fails, the catch
                    // clears it directly, so a failed download does not block later fetches.
                    busy = false;
                    if (raw == null) { status.Text = Loc.T("Could not get the data") + ": " + err; return; }
                    S.Data = raw; boardKey = null;
                    // With no notes from the fetch, the status shows a count of features and
                    // places; otherwise those notes are joined into the status line.
                    status.Text = raw.Notes.Count == 0
                        ? "✓  " + Loc.T("All the data is here") + "  ·  " + raw.Ways.Count + " " + Loc.T("map features") + " · " + raw.Nodes.Count + " " + Loc.T("places")
                        : "!  " + string.Join("  ·  ", raw.Notes.ToArray());
                    // Moving from the map to index 1 fires SwitchView through the handler; in any
                    // other view SwitchView is called directly to redraw.
                    if (cView.SelectedIndex == 0) cView.SelectedIndex = 1;   // the board
                    else SwitchView();
                })); } catch { busy = false; }
            });
            t.IsBackground = true; t.Start();
        }

        // ---------------------------------------------------------------- what is kept

        void Keep()
        {
            // Max guards against index -1 when no style is selected.
            S.MapStyle = Math.Max(0, cStyle.SelectedIndex);
            S.MapFade = (double)nFade.Value / 100.0;
            S.Radius = (double)nRadius.Value; S.ArrowWidth = (double)nArrow.Value; S.ImportMargin = (double)nMargin.Value;
            S.Project = tName.Text;
            S.Folder = tFolder.Text;
            S.SavePdf = chkPdf.Checked; S.SaveJpg = chkJpg.Checked; S.SavePng = chkPng.Checked; S.SaveHtml = chkHtml.Checked;
            S.SaveEach = chkEach.Checked; S.BoardInRevit = chkRevit.Checked; S.OpenAfter = chkOpen.Checked;
            // The terrain kind is always stored as 1 from this dialog.
            S.TerrainKind = 1;
            // The default entry (index 0) or no selection is stored as an empty name; any other
            // entry is stored by its text.
            Func<ComboBox, string> matName = c => c.SelectedIndex <= 0 ? "" : Convert.ToString(c.SelectedItem);
            S.MatGround = matName(cMatGround); S.MatStreet = matName(cMatStreet); S.MatPath = matName(cMatPath);
            S.MatBuilding = matName(cMatBuilding); S.MatWater = matName(cMatWater);
            S.ImportTerrain = chkTerrain.Checked; S.ImportBoundary = chkBoundary.Checked; S.ImportBuildings = chkBuildings.Checked;
            S.ImportRoads = chkRoads.Checked; S.RoadSurfaces = true; S.ImportTrees = chkTrees.Checked;
            S.ImportWater = chkWater.Checked; S.KeepLandEmpty = chkKeepEmpty.Checked;
            S.StreetThickness = (double)nStreetT.Value;
            S.ImportLocation = chkLocation.Checked; S.RealHeights = chkReal.Checked;
            S.Notes = new List<SketchShape>(canvas.Shapes);
            // When data exists, it receives copies of the current studies, notes, land and radius,
            // so a board built from S.Data matches what is on screen.
            if (S.Data != null)
            {
                S.Data.Studies = (bool[])S.Studies.Clone();
                S.Data.MapNotes = new List<SketchShape>(S.Notes);
                S.Data.Site = new List<Pt2>(S.Land);
                S.Data.Radius = S.Radius;
            }
        }

        // ---------------------------------------------------------------- the views

        void SwitchView()
        {
            // Only index 0 shows the drawing surface; every other view paints through the preview
            // with Draw.
            bool map = cView.SelectedIndex == 0;
            // the surface and its toolbar follow the toggle: the map, or what is already done
            canvas.Visible = map;
            bar.Visible = map;
            Preview.Visible = !map;
            // "One drawing..." opens the menu each time it is picked; Redraw shows the board until
            // a choice is made.
            if (cView.SelectedIndex == 2) PickDrawing();
            Redraw();
        }
        /// <summary>
        /// -1 means no diagram chosen yet, and Draw then shows the whole board.
        /// </summary>
        int shown = -1;
        void PickDrawing()
        {
            var m = new ContextMenuStrip();
            // k is copied inside the loop so each item's handler keeps its own index rather than
            // the loop's last value.
            for (int i = 0; i < 17; i++)
            {
                int k = i;
                m.Items.Add((i + 1).ToString("00") + "  " + Loc.T(SiteBoard.Titles[i]), null, (a, b) => { shown = k; Redraw(); });
            }
            // The menu opens just below the view selector.
            m.Show(cView, new Point(0, cView.Height));
        }
        Bitmap board, one;

        void MakeBoard()
        {
            Keep();
            // The board is rebuilt only when the studies, notes, project name or land point count
            // change. Without data the key is empty.
            string key = S.Data == null ? "" : SettingsStore.Serialize(S.Data.Studies) + "|" + SettingsStore.Serialize(S.Notes) + "|" + S.Project + "|" + S.Land.Count;
            if (board != null && key == boardKey) return;
            if (board != null) { board.Dispose(); board = null; }
            try { board = SiteBoard.Board(S.Data, S.Project); boardKey = key; }
            catch (Exception ex) { status.Text = ex.Message; }
        }
        string boardKey;

        protected override void Draw(Graphics g, int w, int h)
        {
            // The background is painted first in every view, so even the map view leaves a cleared
            // preview.
            using (var b = new SolidBrush(Color.FromArgb(250, 249, 246))) g.FillRectangle(b, 0, 0, w, h);
            if (cView == null || cView.SelectedIndex == 0) return;   // the map is drawn by the surface
            if (S.Data == null)
            {
                using (var f = new Font("Segoe UI", 11))
                using (var b = new SolidBrush(Color.FromArgb(120, 118, 112)))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(Loc.T("Draw the land on the map, then press \"Get the data now\": the board appears here."), f, b, new RectangleF(20, 0, w - 40, h), sf);
                return;
            }
            // Keep updates S.Data's studies, notes and land before any diagram or row is made from
            // it.
            Keep();
            if (cView.SelectedIndex == 3)                          // the 33 facts, in two columns
            {
                using (var f = new Font("Segoe UI", 9f))
                using (var fb = new Font("Segoe UI Semibold", 9f))
                using (var ink = new SolidBrush(Color.FromArgb(34, 34, 36)))
                using (var muted = new SolidBrush(Color.FromArgb(120, 118, 112)))
                {
                    var rows = SiteBoard.Rows(S.Data);
                    float cw = w / 2f;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        // Up to 17 rows per column; row i from 17 on moves to the right column.
                        // For example, row 20 goes to the right column at slot 3, y = 8 + 3 ×
                        // (h−16)/17.
                        float x = i < 17 ? 10 : cw + 10, y = 8 + (i < 17 ? i : i - 17) * ((h - 16) / 17f);
                        g.DrawString((i + 1).ToString("00") + "  " + Loc.T(rows[i].Label), f, muted, x, y);
                        // Values start at 45% of the column width and may wrap within 53% of it
                        // and a 30 px height.
                        g.DrawString(rows[i].Value, fb, ink, new RectangleF(x + cw * 0.45f, y, cw * 0.53f, 30));
                    }
                }
                return;
            }
            Bitmap b2;
            if (cView.SelectedIndex == 2 && shown >= 0)
            {
                // The single diagram is rebuilt on every paint at the current preview size, and
                // the previous bitmap is disposed first.
                if (one != null) one.Dispose();
                one = SiteBoard.Diagram(shown, S.Data, Math.Max(200, w - 20), Math.Max(150, h - 20));
                b2 = one;
            }
            else
            {
                MakeBoard();
                b2 = board;
            }
            if (b2 != null)
            {
                // Scales to fit with a 4 px margin and centres. A 2000×1400 board in 808×608 gives
                // s = min(0.4, 0.434) = 0.4, drawn 800×560 in the middle.
                float s = Math.Min((w - 8f) / b2.Width, (h - 8f) / b2.Height);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(b2, (w - b2.Width * s) / 2f, (h - b2.Height * s) / 2f, b2.Width * s, b2.Height * s);
            }
        }

        // ---------------------------------------------------------------- the buttons

        protected override bool OnGo()
        {
            // Import goes ahead only with a land of at least three points; otherwise the user is
            // told and the dialog stays open.
            if (S.Land.Count >= 3) return true;
            MessageBox.Show(this, Loc.T("Draw the land on the map first (The land card)."), "Pelvatra");
            return false;
        }
        /// <summary>
        /// Accepting stores the controls into S once more, so the caller reads the final values.
        /// </summary>
        protected override void OnAccept() { Keep(); }

        /// <summary>
        /// Runs on every change, and can run before all fields exist, hence the null checks. It
        /// keeps the hidden controls hidden and shows street thickness only when streets are
        /// ticked.
        /// </summary>
        protected override void OnChanged()
        {
            if (cView != null) Vis(cView, false);
            if (nRadius != null) Vis(nRadius, false);
            if (chkRoadSurf != null)
            {
                Vis(chkRoadSurf, false);
                Vis(nStreetT, chkRoads.Checked);
            }
            if (cStyle != null)
            {   // the map moves as soon as the style changes
                // Style and fade go into S straight away, so the overlay picks them up on the next
                // paint without waiting for Keep.
                S.MapStyle = Math.Max(0, cStyle.SelectedIndex);
                S.MapFade = (double)nFade.Value / 100.0;
                canvas.Invalidate();
            }
            // Any change may touch notes or arrow width, so PaintNote recomputes the zone drawings
            // on the next paint.
            drawsKey = null;                     // zones changed: repaint the notes
            // Shows the place name up to its first comma, the coordinates to four decimals, and
            // the land area or a reminder that no land exists.
            Info.Text = (S.PlaceName.Length > 0 ? S.PlaceName.Split(',')[0] + "  ·  " : "") +
                S.Lat0.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "°, " +
                S.Lon0.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "°" +
                (S.Land.Count >= 3 ? "  ·  " + Loc.T("land") + " " + Math.Abs(SketchModel.SignedArea(S.Land)).ToString("#,0") + " m²" : "  ·  " + Loc.T("no land yet"));
        }

        /// <summary>The map's keys: Delete clears the selected note, Enter finishes a drawing,
        /// Esc cancels it.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape, Enter, Delete and Backspace go to the canvas only while it is visible and no
            // text or number field has focus, so typing there still works. Keys the canvas does
            // not handle go to the base class.
            if (canvas.Visible && (keyData == Keys.Escape || keyData == Keys.Enter || keyData == Keys.Delete || keyData == Keys.Back)
                && !(ActiveControl is TextBoxBase) && !(ActiveControl is NumericUpDown)
                && canvas.HandleKey(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------------------------------------------------------------- saving

        /// <summary>Saves what is ticked; returns the main PNG for the view.</summary>
        public string Save(out List<string> written)
        {
            // Keep runs first so the folder, name and format ticks come from the current controls.
            written = new List<string>();
            Keep();
            string folder = S.Folder, name = S.Project;
            // Creates the folder if it is missing; an existing folder is left as it is.
            System.IO.Directory.CreateDirectory(folder);
            // An empty project name becomes "Site". Invalid file-name characters become '-': for
            // example a project named "A/B" gives "A-B - site analysis".
            string baseName = System.IO.Path.Combine(folder, Safe((name.Length > 0 ? name : "Site") + " - site analysis"));
            string png = baseName + ".png";
            using (var img = SiteBoard.Board(S.Data, name))
            {
                // The PNG is written when PNG is ticked or the board goes into Revit, but only a
                // ticked PNG is listed as written. Its path is returned in both cases.
                if (S.SavePng || S.BoardInRevit) { img.Save(png, System.Drawing.Imaging.ImageFormat.Png); if (S.SavePng) written.Add(png); }
                if (S.SavePdf) { ImageExport.Pdf(img, baseName + ".pdf"); written.Add(baseName + ".pdf"); }
                // JPEG is written at quality 92.
                if (S.SaveJpg) { ImageExport.Jpeg(img, baseName + ".jpg", 92L); written.Add(baseName + ".jpg"); }
            }
            if (S.SaveHtml) { System.IO.File.WriteAllText(baseName + ".html", SiteBoard.Html(S.Data, name), System.Text.Encoding.UTF8); written.Add(baseName + ".html"); }
            // Each chosen study is written as its own 1600×1100 PNG, named with its two-digit
            // number and its title.
            if (S.SaveEach)
            {
                foreach (int k in SiteBoard.Chosen(S.Data))
                    using (var img = SiteBoard.Diagram(k, S.Data, 1600, 1100))
                    {
                        string f = baseName + " " + (k + 1).ToString("00") + " " + Safe(SiteBoard.Titles[k]) + ".png";
                        img.Save(f, System.Drawing.Imaging.ImageFormat.Png); written.Add(f);
                    }
            }
            return png;
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with '-'. It works on names
        /// only, not on full paths, since separators are among those characters.
        /// </summary>
        static string Safe(string s)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
            return s;
        }

        protected override void Dispose(bool disposing)
        {
            // The cached board and single-diagram bitmaps are owned here and released with the
            // form.
            if (disposing) { if (board != null) board.Dispose(); if (one != null) one.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
