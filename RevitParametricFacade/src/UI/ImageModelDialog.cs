/*
 * Turns a photo into a 3D model in one of two forms: an editable parts model (ModelSpec) or a
 * sculpted triangle mesh whose faces are grouped into colour slots. A picked or dropped photo
 * becomes JPEG bytes and a thumbnail. Analyse then runs either the parts analysis, through the
 * cloud or a local API key, or AnalyseMesh, which starts a server job, polls it, parses and fits
 * the mesh, and reads its colours while a second thread reads the photo's materials. Worker
 * threads never touch controls: their results come back through Ui, which posts to the form's
 * thread and wraps the work in Safe. The busy flag blocks a second analysis until a result handler
 * or Safe clears it, and OnAccept hands model and mesh to the caller, who can ask ColourMaterials
 * for the per-face materials.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Image to 3D: attach a photo of a furniture, an object a person or a car, Pelvatra sculpts it in 3D with the colours of the photo
    /// (a material for each colour) and it is placed in the model, where it can be published to AR with a QR code or edited through
    /// the same path Create model uses.
    /// </summary>
    public class ImageModelDialog : DialogBase
    {
        /// <summary>
        /// Index 0 means a material per colour: UseColours, AnalyseMesh and Changed all test
        /// SelectedIndex == 0, so the order of these entries matters.
        /// </summary>
        private static readonly string[] ColourModes = new[] { "Like the photo - a material per colour", "One material" };
        /// <summary>
        /// Index 0 is the sculpted mesh: Analyse, Changed and the kind change handler branch on
        /// SelectedIndex == 0, so this order is relied on.
        /// </summary>
        private static readonly string[] Kinds = new[] { "Sculpted mesh - smooth, like the photo (AI)", "Editable parts - simple shapes" };
        /// <summary>
        /// Lines up by index with Poly: the selected detail picks the triangle count sent to the
        /// server.
        /// </summary>
        private static readonly string[] MeshDetails = new[] { "Light (3 000 triangles)", "Normal (6 000 triangles)", "High (10 000 triangles)" };
        /// <summary>
        /// AnalyseMesh clamps the detail index into 0..2 before reading this, so index 1 sends
        /// 6000, and no selection (-1) falls back to 3000.
        /// </summary>
        private static readonly int[] Poly = new[] { 3000, 6000, 10000 };
        /// <summary>
        /// One combo per palette colour. RegroupCore shows only the first Palette.Length of them
        /// and fills item 0 of each with the photo colour.
        /// </summary>
        private readonly ComboBox[] cSlot = new ComboBox[12];

        /// <summary>
        /// Set by OnAccept from model. AnalyseMesh clears model, so this is null after a
        /// sculpted-mesh analysis.
        /// </summary>
        public ModelSpec Result;   // editable parts (pre sculpt)
        /// <summary>
        /// Set by OnAccept from mesh. ColourMaterials pairs it with one colour slot per triangle.
        /// </summary>
        public Mesh3 MeshResult;   // sculpted, coloured mesh (triangles)
        /// <summary>
        /// Set by the mesh result handler from the category and used in the names of the materials
        /// that ColourMaterials generates.
        /// </summary>
        public string MeshName = "Model";
        protected override bool WidePreview { get { return true; } }
        /// <summary>
        /// True once a photo has been opened.
        /// </summary>
        protected override bool HasDroppedContent { get { return thumb != null; } }
        protected override string DropText { get { return "Drop the photo to use it"; } }
        /// <summary>
        /// The single material used when the mesh is not split by colour.
        /// </summary>
        public string MeshMaterial { get { return MatName(cMeshMat); } }
        /// <summary>
        /// Stays false until the checkbox has been built.
        /// </summary>
        public bool PublishAr { get { return chkAr != null && chkAr.Checked; } }
        /// <summary>
        /// Per-colour materials apply only when colours were read for the current mesh, the kind is
        /// the sculpted mesh and the colour mode is a material per colour.
        /// </summary>
        private bool UseColours { get { return colours != null && cKind != null && cKind.SelectedIndex == 0 && cColours.SelectedIndex == 0; } }
        /// <summary>
        /// Compares the selected text with a literal, so it depends on ImageTo3D.Categories holding
        /// exactly this string. IsCar below does the same.
        /// </summary>
        private bool IsPerson { get { return cCat != null && cCat.SelectedItem as string == "Person (full body)"; } }
        private bool IsCar { get { return cCat != null && cCat.SelectedItem as string == "Car / vehicle"; } }
        private ComboBox cCat, cDetail, cKind, cMeshMat, cColours;
        private NumericUpDown nColours;
        private CheckBox chkAr;
        private Panel sMats;
        /// <summary>
        /// Colour data of the current mesh: palette, a slot for each face and photo materials. It
        /// is null when no colours came back or reading them failed.
        /// </summary>
        private PhotoColours colours;
        /// <summary>
        /// The palette size that colours was last grouped to. A value of 0 makes the next
        /// RegroupCore regroup whatever the count.
        /// </summary>
        private int groupedN;
        private Mesh3 mesh;
        private NumericUpDown nW, nD, nH, nView;
        private TextBox tNotes;
        private Label lblSub, lblFile;
        /// <summary>
        /// The image bytes sent for analysis. They stay null until a photo opens, which Analyse
        /// checks first.
        /// </summary>
        private byte[] jpeg;
        private Image thumb;
        private ModelSpec model;
        /// <summary>
        /// busy is set while a worker thread runs, so extra clicks are ignored. It is cleared by
        /// the result handlers or by Safe on error. regrouping guards Regroup against re-entry.
        /// </summary>
        private bool busy, regrouping;

        public ImageModelDialog(List<MaterialInfo> mats)
            : base("Image to 3D", "Attach a photo of furniture, an object a person or a car · Pelvatra sculpts it in 3D with a material for each colour · then Publish to AR", "Create model", mats)
        {
            // Loaded before the controls because Analyse and UpdateSub read AiSettings.ApiKey.
            AiSettings.Load();

            var sPhoto = Section("Photo");
            var btnPick = new Button { Text = "Choose image...", Width = 292, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 3, 0, 3) };
            btnPick.FlatAppearance.BorderColor = LineC;
            T(sPhoto).Controls.Add(btnPick);
            T(sPhoto).SetColumnSpan(btnPick, 2);
            lblFile = new Label { Text = "No photo yet - choose it or drag it here", ForeColor = Muted, AutoSize = false, Width = 292, Height = 20 };
            T(sPhoto).Controls.Add(lblFile);
            T(sPhoto).SetColumnSpan(lblFile, 2);
            cKind = Combo(sPhoto, "Result", Kinds, true);
            cCat = Combo(sPhoto, "What is it?", ImageTo3D.Categories, true);
            // This list is replaced below with the mesh budgets. Index 1 is the middle level in
            // both lists.
            cDetail = Combo(sPhoto, "Detail", ImageTo3D.Details, true); cDetail.SelectedIndex = 1;
            cColours = Combo(sPhoto, "Colours", ColourModes, true);
            nColours = Num(sPhoto, "Number of materials", 2, 12, 0, 1); Set(nColours, 8);
            // the material the model is made of: every Revit material of the project, catalogue as fallback
            cMeshMat = MaterialCombo(sPhoto, "Material");
            // Switching kind swaps the detail list between triangle budgets and the part detail
            // levels and keeps the old index where it still fits. For example, index 2 stays 2 in
            // a list of three. Both results are dropped because they belong to the other kind.
            cKind.SelectedIndexChanged += (a, b) =>
            {
                int at = cDetail.SelectedIndex; cDetail.Items.Clear();
                cDetail.Items.AddRange((cKind.SelectedIndex == 0 ? MeshDetails : ImageTo3D.Details));
                cDetail.SelectedIndex = Math.Max(0, Math.Min(at, cDetail.Items.Count - 1));
                model = null; mesh = null; Redraw(); };
            // Loaded here because the handler above only runs on later changes, and the budget
            // list is the one it uses for index 0.
            cDetail.Items.Clear(); cDetail.Items.AddRange(MeshDetails); cDetail.SelectedIndex = 1;
            // Setting cKind here raises its own handler, which also clears the results and swaps
            // the detail list.
            cCat.SelectedIndexChanged += (a, b) => Safe("person", delegate
            {
                // a person or a car is a single solid object made of paint, fabric and a few accents: Pelvatra sculpts it as
                // a mesh with a material for each colour (the furniture parts method stacks boxes, which a car is not)
                if (IsPerson || IsCar) { if (cKind.SelectedIndex != 0) cKind.SelectedIndex = 0; }
            });

            // every colour of the photo is a Revit material like in the photo (paint blue, glass transparent, fabric, metal)
            sMats = Section("Materials of the colours");
            Note(sMats, "Each colour of the photo becomes a Revit material like in the photo (paint, glass, fabric, metal...). Keep it or choose another material.", 52);
            // Each combo's first item is later replaced by the photo colour of that slot, and
            // leaving it selected means the generated material is used.
            for (int i = 0; i < cSlot.Length; i++) cSlot[i] = MaterialCombo(sMats, "Colour " + (i + 1));
            // Hidden until there is a mesh with colours; RegroupCore toggles it with UseColours.
            ShowCard(sMats, false);

            // real size in the model
            var sMesh = Section("Real size (0 = estimate)");
            // These values go to the parts analysis and to ObjMesh.Fit for the mesh. A value of 0
            // leaves that dimension free.
            nW = Num(sMesh, "Width (m)", 0, 50, 2, .05m);
            nD = Num(sMesh, "Depth (m)", 0, 50, 2, .05m);
            nH = Num(sMesh, "Height (m)", 0, 50, 2, .05m);
            tNotes = TextArea(sMesh, "Notes (optional, e.g. 'oak legs, velvet seat')", 46);

            var sAr = Section("Augmented reality");
            chkAr = Check(sAr, "Publish to AR after Create model");
            chkAr.Checked = true;
            Note(sAr, "Shows a QR code: scan it with your phone to place the model at real size in your room (Android and iPhone, no app).", 46);

            var sp = Section("Subscription");
            // Loaded before UpdateSub below reads the account state.
            PelvatraCloud.Load();
            lblSub = new Label { AutoSize = false, Width = 292, Height = 38, ForeColor = Muted, Margin = new Padding(0, 4, 0, 2) };
            T(sp).Controls.Add(lblSub); T(sp).SetColumnSpan(lblSub, 2);
            var btnCode = new Button { Text = "Subscription code...", Width = 292, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 2, 0, 3) };
            btnCode.FlatAppearance.BorderColor = LineC; T(sp).Controls.Add(btnCode); T(sp).SetColumnSpan(btnCode, 2);

            var btnGo = new Button { Text = "Analyse photo", Width = 292, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Ink, ForeColor = Cream, Margin = new Padding(0, 10, 0, 3) };
            T(sp).Controls.Add(btnGo); T(sp).SetColumnSpan(btnGo, 2);
            // The label is refreshed after the account window closes, because a new code or
            // sign-in changes what it shows.
            btnCode.Click += (a, b) => { using (var w = new AccountWindow(false, false)) w.ShowDialog(this); UpdateSub(); };
            UpdateSub();

            var sView = Section("View");
            nView = Num(sView, "Preview angle (°)", -180, 180, 0, 5); Set(nView, 35);

            // OpenPhoto also catches its own read errors and shows them under the button; Safe
            // covers anything else.
            btnPick.Click += (a, b) =>
            {
                using (var ofd = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|All files|*.*", Title = "Choose a photo" })
                    if (ofd.ShowDialog(this) == DialogResult.OK) Safe("open", delegate { OpenPhoto(ofd.FileName); });
            };
            // Drag and drop goes through the same OpenPhoto with the same extensions as the file
            // filter.
            AcceptDroppedFiles(new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" }, OpenPhoto);
            // Wrapped in Safe so an exception on the form's side of Analyse ends up in Info
            // instead of escaping the click.
            btnGo.Click += (a, b) => Safe("analyse", Analyse);
        }

        /// <summary>
        /// Runs the action, logs any exception with its tag and puts the form back in an idle
        /// state, so a failed analysis does not leave busy set. The inner catch ignores failures in
        /// touching the form itself.
        /// </summary>
        private void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                Log.Write("image to 3D " + what + ": " + ex);
                try { busy = false; Cursor = Cursors.Default; Info.Text = "Error: " + ex.Message; } catch { }
            }
        }
        private void Ui(string what, Action a)
        {
            // Worker threads may not touch controls, so the work is posted to the form's thread
            // with BeginInvoke and run inside Safe. Once the form is disposed or has no handle,
            // the work is dropped; the catch covers disposal between the check and the call.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { Safe(what, a); })); } catch { }
        }

        private void OpenPhoto(string path)
        {
            try
            {
                Image full;
                // Returns the bytes to send and the full image. The previous thumbnail is disposed
                // before it is replaced, releasing its GDI resources.
                jpeg = ImageTo3D.Jpeg(path, out full);
                if (thumb != null) thumb.Dispose();
                thumb = full;
                lblFile.Text = Path.GetFileName(path);
                // Old results belong to the previous photo, so they are cleared and the preview
                // shows only the new thumbnail.
                model = null; mesh = null;
                Info.Text = "Click \"Analyse photo\".";
                Redraw();
            }
            catch (Exception ex) { lblFile.Text = "Could not read the image: " + ex.Message; }
        }

        private void Analyse()
        {
            // Ignores the click while an analysis is still running.
            if (busy) return;
            if (jpeg == null) { Info.Text = "Choose a photo first."; return; }
            // With the cloud configured, a false from EnsureAi stops here after refreshing the
            // subscription label. Without the cloud, a local API key is required.
            bool cloud = PelvatraCloud.Configured;
            if (cloud && !PelvatraCloud.EnsureAi(this)) { UpdateSub(); return; }
            if (!cloud && string.IsNullOrEmpty(AiSettings.ApiKey))
            { Info.Text = "Image to 3D is not connected yet: the Pelvatra Cloud address is missing (cloud.json)."; return; }
            // a sculpted mesh has no parts to edit through the Create model path: keep the photo and sculp it
            if (cKind.SelectedIndex == 0) { AnalyseMesh(cloud); return; }
            busy = true;
            Info.Text = "Reading the photo and building the model... (10-60 s)";
            Cursor = Cursors.WaitCursor;
            // Controls are read here on the form's thread; the worker uses only these copies.
            var cat = (string)cCat.SelectedItem;
            int det = cDetail.SelectedIndex;
            double w = (double)nW.Value, d = (double)nD.Value, h = (double)nH.Value;
            var notes = tNotes.Text;
            // Captures the current array: opening another photo meanwhile assigns a new one to
            // jpeg and does not change what is sent.
            var img = jpeg;
            var th = SafeThreads.Make(delegate
            {
                ModelSpec m = null; string err = null;
                // The cloud service when configured, otherwise the local analysis with the API
                // key. Either failure becomes the error text.
                try { m = cloud ? PelvatraCloud.ImageTo3D(img, cat, w, d, h, det, notes) : ImageTo3D.Analyse(img, cat, w, d, h, det, notes); }
                catch (Exception ex) { err = ex.Message; }
                Ui("result", delegate
                {
                    busy = false; Cursor = Cursors.Default;
                    // The part count is shown and the label is refreshed, since an analysis uses
                    // credits.
                    if (m != null) { model = m; Info.Text = m.Name + "   ·   " + m.Parts.Count + " parts   ·   click Create model"; UpdateSub(); }
                    else Info.Text = "Error: " + err;
                    Redraw();
                });
            });
            // Background, so a running analysis does not keep the process alive after the host
            // closes.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>Sculps a mesh from the photo on the Pelvatra server with the selected detail and downloads the coloured mesh.</summary>
        private void AnalyseMesh(bool cloud)
        {
            // No local path exists for meshes, so the check in Analyse that allows a local key is
            // not enough here.
            if (!cloud) { Info.Text = "Sculpted meshes need Pelvatra Cloud (cloud.json). Use 'Editable parts' in developer mode."; return; }
            busy = true; Cursor = Cursors.WaitCursor; Info.Text = "Sending the photo...";
            var img = jpeg;
            // Clamped to 0..2 so any detail index maps into Poly. Index 2 gives 10000 triangles.
            int poly = Poly[Math.Max(0, Math.Min(2, cDetail.SelectedIndex))];
            double w = (double)nW.Value, d = (double)nD.Value, h = (double)nH.Value;
            var cat = (string)cCat.SelectedItem;
            bool tex = cColours.SelectedIndex == 0;
            // Only when no size at all is given does a person get a 1.75 m height, so Fit has a
            // scale. Any one dimension entered turns this off.
            if (cat == "Person (full body)" && w <= 0 && d <= 0 && h <= 0) h = 1.75;
            if (cat == "Car / vehicle" && w <= 0 && d <= 0 && h <= 0) h = 1.5;   // a car is about this tall
            Log.Write("image to 3D: sculpting " + cat + ", " + poly + " triangles, colours " + tex);
            List<PhotoColours.PhotoMat> photoMats = null;
            Thread matsTh = null;
            // The material thread writes photoMats, and the mesh worker reads it only after
            // joining that thread.
            if (tex)
            {
                // the materials of the photo in parallel with the sculpt, so the colours arrive with the mesh
                matsTh = SafeThreads.Make(delegate { photoMats = ImageTo3D.ReadMaterials(img, cat); });
                matsTh.IsBackground = true; matsTh.Start();
            }
            var th = SafeThreads.Make(delegate
            {
                Mesh3 m = null; string err = null; PhotoColours pc = null;
                try
                {
                    // Starts the server job and returns its id, then polls every 5 s for up to 8
                    // minutes, about 96 polls.
                    string uid = PelvatraCloud.MeshStart(img, poly, tex);
                    var until = DateTime.UtcNow.AddMinutes(8);
                    while (DateTime.UtcNow < until)
                    {
                        Thread.Sleep(5000);
                        int prog; string url, tUrl;
                        string st = PelvatraCloud.MeshStatus(uid, out prog, out url, out tUrl);
                        // prog is declared inside the loop body, so each posted update shows the
                        // value of its own poll.
                        Ui("progress", delegate { Info.Text = "Sculpting the 3D model on the server...  " + prog + " %"; });
                        if (st == "SUCCEEDED")
                        {
                            if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("The model file is missing.");
                            List<double[]> nm;
                            // nm comes back with the mesh and is later passed with it to
                            // PhotoColours.Read.
                            m = ObjMesh.Parse(url, out nm);   // positions and triangles for the preview
                            // Fitted to the entered size before the empty check and before colours
                            // are read.
                            ObjMesh.Fit(m, w, d, h);
                            if (m.F.Count == 0) throw new InvalidOperationException("The model came back empty - try a clearer photo.");
                            // Colours are read only when requested and when both the texture
                            // address and nm are present. A failure is logged and the mesh is kept
                            // with one material.
                            if (tex && nm != null && !string.IsNullOrEmpty(tUrl))
                            {
                                Ui("progress", delegate { Info.Text = "Reading the colours of the model..."; });   // reads the colours from the mesh skin
                                try { using (var bmp = PelvatraCloud.DownloadImage(tUrl)) pc = PhotoColours.Read(m, nm, bmp); }
                                catch (Exception ex) { Log.Write("mesh colours: " + ex.Message); }
                            }
                            break;
                        }
                        // These states end the job. Any other state keeps polling until the
                        // deadline.
                        if (st == "FAILED" || st == "CANCELED" || st == "EXPIRED") throw new InvalidOperationException("The conversion failed - try a clearer photo on a plain background.");
                    }
                    // Leaving the loop without a mesh means the 8 minutes ran out.
                    if (m == null && err == null) throw new InvalidOperationException("The conversion took too long. Please try again.");
                }
                catch (Exception ex) { err = ex.Message; Log.Write("image to 3D sculpt: " + ex.Message); }
                // Waits up to 45 s for the material thread, and only when colours were read. If it
                // has not finished by then, pc.Mats takes whatever photoMats holds, which may be
                // null.
                if (pc != null && matsTh != null)
                {
                    try { matsTh.Join(TimeSpan.FromSeconds(45)); } catch { }
                    pc.Mats = photoMats;
                    if (photoMats != null) Log.Write("image to 3D: " + photoMats.Count + " photo materials");
                }
                if (m != null) Log.Write("image to 3D: mesh " + m.V.Count + " points, " + m.F.Count + " triangles" + (pc != null ? ", colours read" : ""));
                // The result goes back to the form's thread. Success replaces any parts model,
                // since a mesh and a model never apply together.
                Ui("mesh result", delegate
                {
                    busy = false; Cursor = Cursors.Default;
                    if (m != null)
                    {
                        mesh = m; model = null;
                        // Turns the category into a short name: "Auto-detect" becomes "Model",
                        // "Car / vehicle" becomes "Car", and other categories are kept as they
                        // are.
                        MeshName = cat == "Auto-detect" ? "Model" : cat == "Person (full body)" ? "Person" : cat == "Car / vehicle" ? "Car" : cat;
                        colours = pc; groupedN = 0;   // a new pair: the next preview regroups them
                        // palette, faces and preview are one shot: the colours can never be wrong
                        try { Regroup(); }
                        catch (Exception ex) { Log.Write("image to 3D colours: " + ex); colours = null; Regroup(); }
                        // The status line tells whether colours were read, failed or were not
                        // asked for.
                        Info.Text = m.F.Count + " triangles"
                            + (colours != null && colours.Palette != null ? "   ·   " + colours.Palette.Length + " colours" : (tex ? "   ·   colours not available, one material" : ""))
                            + "   ·   click Create model";
                        UpdateSub();
                    }
                    else Info.Text = "Error: " + err;
                    Redraw();
                });
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Returns null, with faceSlot null, unless per-colour materials apply and FaceSlot has
        /// exactly one entry per triangle. Otherwise the list has one material per palette index,
        /// so faceSlot[i] indexes it for triangle i.
        /// </summary>
        public List<MaterialInfo> ColourMaterials(out int[] faceSlot)
        {
            faceSlot = null;   // null means the mesh goes with the material chosen above
            if (!UseColours || colours.FaceSlot == null || mesh == null || colours.FaceSlot.Length != mesh.F.Count) return null;
            faceSlot = colours.FaceSlot;
            var list = new List<MaterialInfo>();
            for (int k = 0; k < colours.Palette.Length; k++)
            {
                var sel = cSlot[k];
                // Index 0 is the photo-colour entry put there by RegroupCore. That entry, or no
                // selection, gets a generated material instead.
                if (sel != null && sel.SelectedIndex > 0) list.Add((MaterialInfo)sel.SelectedItem);   // the user's choice from the project
                else
                {
                    // no choice: a material for the colour like in the photo: paint, glass, metal, fabric (with the finish it has)
                    Color c = colours.Palette[k];
                    // Named after the photo material when one matches the colour, otherwise after
                    // the hex colour alone. Its kind and gloss come from the photo material, and
                    // glass gets 60 transparency.
                    var pm0 = colours.MatFor(c);
                    MaterialInfo mat = pm0 == null
                        ? new MaterialInfo("Pelvatra " + MeshName + " colour " + PhotoColours.Hex(c), c.R, c.G, c.B, true) { Kind = "other" }
                        : new MaterialInfo("Pelvatra " + MeshName + " - " + pm0.Name + " " + PhotoColours.Hex(c), c.R, c.G, c.B, true) { Kind = pm0.Kind, Gloss = pm0.Gloss };
                    if (mat.Kind == "glass") mat.Transparency = 60;
                    list.Add(mat);
                }
            }
            return list;
        }

        // guards against re-entry: changing the boxes raises the change handler again
        private void Regroup()
        {
            if (regrouping) return;
            regrouping = true;
            // finally clears the flag even when grouping throws, so later calls are not blocked
            // for good.
            try { RegroupCore(); } finally { regrouping = false; }
        }

        private void RegroupCore()
        {
            // Groups again only when the count changed. With groupedN at 8 and the box at 8, the
            // palette is kept; groupedN 0 always regroups.
            int n = (int)nColours.Value;
            if (colours != null && n != groupedN)
            {
                colours.Group(n);
                groupedN = n;
            }
            // All twelve slots are visited, so those past the palette get hidden.
            for (int k = 0; k < cSlot.Length; k++)
            {
                var sel = cSlot[k];
                bool has = colours != null && colours.Palette != null && k < colours.Palette.Length;
                if (has && sel.Items.Count > 0)
                {
                    Color c = colours.Palette[k];
                    var pm = colours.MatFor(c);
                    // The default entry showing the photo colour. Its name carries the photo
                    // material name or "Photo colour" plus the hex value.
                    var photoMat = new MaterialInfo((pm != null ? pm.Name + "  ·  #" : "Photo colour  #") + PhotoColours.Hex(c), c.R, c.G, c.B, false) { InProject = true };
                    var old = sel.Items[0] as MaterialInfo;
                    // Replaced only when the name changes, so an unchanged palette keeps the
                    // user's choices. A slot left on the photo colour, or unset (keep <= 0), is
                    // reset to it, while a project material picked earlier stays selected.
                    if (old == null || old.Name != photoMat.Name)
                    {
                        int keep = sel.SelectedIndex;
                        sel.Items[0] = photoMat;
                        if (keep <= 0 && sel.SelectedIndex != 0) sel.SelectedIndex = 0;   // the photo colour by default
                        sel.Invalidate();
                    }
                }
                Vis(sel, has);   // the boxes belong to the mesh result: they leave the form when it is not that
            }
            ShowCard(sMats, UseColours);
        }

        // shows the account or subscription state and the credits left
        private void UpdateSub()
        {
            // Returns early while the constructor has not built the label yet.
            if (lblSub == null) return;
            // Not configured: the label tells developer mode with a local key from no connection
            // at all.
            if (!PelvatraCloud.Configured)
            { lblSub.Text = AiSettings.ApiKey.Length > 0 ? "Developer mode (local API key)" : "Pelvatra Cloud is not connected yet."; return; }
            if (PelvatraCloud.SignedIn)
            {
                // Credits left are Credits minus CreditsUsed, floored at 0. For example, 100
                // credits with 130 used shows 0.
                lblSub.Text = PelvatraCloud.Email + (PelvatraCloud.PlanName.Length > 0 ? "   ·   " + PelvatraCloud.PlanName : "") + "\n" + Math.Max(0, PelvatraCloud.Credits - PelvatraCloud.CreditsUsed) + " credits left this month (10 per photo, 100 per sculpted mesh)";
                return;
            }
            if (string.IsNullOrEmpty(PelvatraCloud.License)) { lblSub.Text = "Not signed in - open Account in the Pelvatra tab."; return; }
            string lic = PelvatraCloud.License;
            // Shows at most the first 12 characters of the licence followed by "...". A negative
            // Remaining leaves out the conversions line.
            lblSub.Text = (lic.Length > 12 ? lic.Substring(0, 12) + "..." : lic)
                + (PelvatraCloud.Plan.Length > 0 ? "   ·   " + PelvatraCloud.Plan : "")
                + (PelvatraCloud.Remaining >= 0 ? "\n" + PelvatraCloud.Remaining + " conversions left this month" : "");
        }

        protected override void OnChanged() { Safe("change", Changed); }
        private void Changed()
        {
            ViewAngle = (float)nView.Value;
            // Skipped until the kind combo exists.
            if (cKind != null)
            {
                bool mesh = cKind.SelectedIndex == 0;
                bool sameMat = cColours.SelectedIndex == 0;   // a material for each colour, like the photo
                // The colour mode shows only for meshes, the material count only for a material
                // per colour, the single material combo only for one material, and notes only for
                // parts.
                Vis(cColours, mesh); Vis(nColours, mesh && sameMat); Vis(cMeshMat, mesh && !sameMat);
                Vis(tNotes, !mesh);
                Regroup();   // each colour becomes a Revit material like the photo
            }
        }
        /// <summary>
        /// Copies both results. One of them is null after an analysis, since each analysis clears
        /// the other.
        /// </summary>
        protected override void OnAccept() { Result = model; MeshResult = mesh; }

        protected override void Draw(Graphics g, int w, int h)
        {
            // The left 42 % of the width holds the photo, the rest the 3D preview.
            float half = w * .42f;
            if (thumb != null)
            {
                // Fits the photo inside (half - 40) by (h - 60) and keeps its aspect ratio. For
                // half 336, h 500 and a 1000 × 800 photo, the scale is min(0.296, 0.55) = 0.296.
                float sc = Math.Min((half - 40) / thumb.Width, (h - 60) / thumb.Height);
                float tw = thumb.Width * sc, thh = thumb.Height * sc;
                g.DrawImage(thumb, 20 + (half - 40 - tw) / 2, (h - thh) / 2, tw, thh);
            }
            else
            {
                using (var f = new Font("Segoe UI", 11)) using (var b = new SolidBrush(Color.FromArgb(150, Cream)))
                    g.DrawString("1. Choose or drag a photo\n2. Analyse photo\n3. Create model", f, b, 40, h / 2f - 40);
            }
            // A mesh takes precedence over a parts model, and without either only the photo or the
            // steps text is drawn.
            if (mesh != null) { DrawMesh(g, w, h, half); return; }
            if (model == null) return;

            // 3D preview of the editable parts
            double ang = (double)nView.Value * Math.PI / 180; double el = 0.42;
            // Turns the model by the view angle about the vertical axis and tilts it by 0.42 rad.
            // Screen y is negated so up stays up, and depth is the distance along the view
            // direction.
            double ca = Math.Cos(ang), sa = Math.Sin(ang), ce = Math.Cos(el), se = Math.Sin(el);
            Func<P3, PointF> proj = q =>
            { double x = q.X * ca - q.Y * sa, y = q.X * sa + q.Y * ca; return new PointF((float)x, (float)-(q.Z * ce + y * se)); };
            Func<P3, double> depth = q => (q.X * sa + q.Y * ca) * ce - q.Z * se;
            var light = new P3(.4, -.6, .7).Unit;
            var view = new P3(sa * ce, ca * ce, -se);
            var poly = new List<KeyValuePair<double, KeyValuePair<PointF[], Color>>>();
            float mnx = float.MaxValue, mxx = float.MinValue, mny = float.MaxValue, mxy = float.MinValue;
            // Each material name gets the next of six preview colours in order of first use,
            // unless its hint is found in the catalogue, whose colour then wins.
            var mat = new Dictionary<string, Color>();
            var pal = new[] { Color.FromArgb(214, 180, 130), Color.FromArgb(150, 160, 170), Color.FromArgb(232, 226, 214), Color.FromArgb(120, 150, 170), Color.FromArgb(180, 120, 90), Color.FromArgb(110, 110, 110) };
            foreach (var p in model.Parts)
            {
                Color c;
                if (!mat.TryGetValue(p.Material ?? "", out c))
                {
                    c = pal[mat.Count % pal.Length];
                    string hint;
                    if (model.MaterialHints.TryGetValue(p.Material ?? "", out hint))
                    { var info = MaterialCatalog.FindPelvatra(hint); if (info != null) c = Color.FromArgb((int)info.R, (int)info.G, (int)info.B); }
                    mat[p.Material ?? ""] = c;
                }
                // part centre, so the face normals point outward
                var ctr = new P3(0, 0, 0); int cn = 0;
                foreach (var fc in ModelSpec.Faces(p)) foreach (var q in fc) { ctr += q; cn++; }
                ctr *= 1.0 / Math.Max(1, cn);
                foreach (var fc in ModelSpec.Faces(p))
                {
                    if (fc.Count < 3) continue;
                    var a = fc[0]; var b = fc[1]; var d = fc[2];
                    // Cross product of (b - a) and (d - a). Faces with almost no area are skipped.
                    var nrm = new P3((b.Y - a.Y) * (d.Z - a.Z) - (b.Z - a.Z) * (d.Y - a.Y), (b.Z - a.Z) * (d.X - a.X) - (b.X - a.X) * (d.Z - a.Z), (b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X));
                    if (nrm.Len < 1e-12) continue;
                    nrm = nrm.Unit;
                    // the normal facing out of the part
                    var fcen = new P3(0, 0, 0); foreach (var q in fc) fcen += q; fcen *= 1.0 / fc.Count;
                    // Flipped when it points toward the part centre, so culling and light work
                    // whatever the winding order.
                    if (nrm.X * (fcen.X - ctr.X) + nrm.Y * (fcen.Y - ctr.Y) + nrm.Z * (fcen.Z - ctr.Z) < 0) nrm *= -1;
                    if (nrm.X * view.X + nrm.Y * view.Y + nrm.Z * view.Z > .02) continue;   // back-face culling
                    // Brightness runs from 0.45 for faces turned away from the light to 1.0 for
                    // faces facing it.
                    double sh = .45 + .55 * Math.Max(0, nrm.X * light.X + nrm.Y * light.Y + nrm.Z * light.Z);
                    PointF[] pts = new PointF[fc.Count]; double dz = 0;
                    for (int i = 0; i < fc.Count; i++)
                    {
                        pts[i] = proj(fc[i]); dz += depth(fc[i]);
                        mnx = Math.Min(mnx, pts[i].X); mxx = Math.Max(mxx, pts[i].X);
                        mny = Math.Min(mny, pts[i].Y); mxy = Math.Max(mxy, pts[i].Y);
                    }
                    // Keyed by mean depth for the painter's sort below.
                    poly.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(dz / fc.Count,
                        new KeyValuePair<PointF[], Color>(pts, Color.FromArgb((int)(c.R * sh), (int)(c.G * sh), (int)(c.B * sh)))));
                }
            }
            if (poly.Count == 0) return;
            // One scale fits the projected bounds into the preview area. The .001 floor avoids
            // dividing by zero for a flat outline.
            float x0 = half + 10, x1 = w - half - 30, cs = Math.Min(x1 / Math.Max(.001f, mxx - mnx), (h - 80) / Math.Max(.001f, mxy - mny));
            float ox = x0 + (x1 - (mxx - mnx) * cs) / 2 - mnx * cs, oy = (h - (mxy - mny) * cs) / 2 - mny * cs;
            // Larger depth is farther away, so sorting in descending order draws far faces first
            // and near faces cover them.
            poly.Sort((p1, p2) => p2.Key.CompareTo(p1.Key));
            // A soft shadow ellipse at the lowest projected point, as wide as the model.
            using (var sb = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(sb, ox + mnx * cs, oy + mxy * cs - 10, (mxx - mnx) * cs, 20);
            foreach (var pfc in poly)
            {
                PointF[] sp = new PointF[pfc.Value.Key.Length];
                for (int i = 0; i < sp.Length; i++) sp[i] = new PointF(pfc.Value.Key[i].X * cs + ox, pfc.Value.Key[i].Y * cs + oy);
                using (var brush = new SolidBrush(pfc.Value.Value)) g.FillPolygon(brush, sp);
                using (var pen = new Pen(Color.FromArgb(50, 0, 0, 0), .6f)) g.DrawPolygon(pen, sp);
            }
            double mn0, mn1, mn2, mm0, mm1, mm2;
            // Prints the real size of the parts from their bounds, in metres.
            ImageTo3D.Bounds(model, out mn0, out mm0, out mn1, out mm1, out mn2, out mm2);
            using (var f = new Font("Segoe UI", 9)) using (var b = new SolidBrush(Color.FromArgb(180, Cream)))
                g.DrawString(string.Format("{0:0.00} × {1:0.00} × {2:0.00} m", mm0 - mn0, mm1 - mn1, mm2 - mn2), f, b, x0, h - 30);
        }

        private static Color Shade(Color c, double sh) { return Color.FromArgb((int)(c.R * sh), (int)(c.G * sh), (int)(c.B * sh)); }

        // the sculpted mesh: the photo triangles with the chosen size and the light of the preview, drawn with the angle
        private void DrawMesh(Graphics g, int w, int h, float half)
        {
            double ang = (double)nView.Value * Math.PI / 180; double el = 0.42;
            double ca = Math.Cos(ang), sa = Math.Sin(ang), ce = Math.Cos(el), se = Math.Sin(el);
            Func<P3, PointF> proj = q =>
            { double x = q.X * ca - q.Y * sa, y = q.X * sa + q.Y * ca; return new PointF((float)x, (float)-(q.Z * ce + y * se)); };
            Func<P3, double> depth = q => (q.X * sa + q.Y * ca) * ce - q.Z * se;
            var light = new P3(.4, -.6, .7).Unit;
            var view = new P3(sa * ce, ca * ce, -se);
            // the palette materials (each colour like the photo) when the mesh has them, one light grey when it has one material
            Color single = MatColor(cMeshMat, Color.FromArgb(214, 200, 170));
            Color[] pal = null; int[] slot = null;
            // Per-face colours only when the slots match the triangles one to one. A material
            // picked in a slot replaces its photo colour.
            if (UseColours && colours.FaceSlot != null && colours.FaceSlot.Length == mesh.F.Count)
            {
                slot = colours.FaceSlot;
                pal = new Color[colours.Palette.Length];
                for (int k = 0; k < pal.Length; k++) pal[k] = MatColor(cSlot[k], colours.Palette[k]);
            }
            // Draws every step-th triangle. 10000 triangles give step 1, and 20000 give step 2,
            // every second triangle.
            int step = Math.Max(1, mesh.F.Count / 9000);   // the preview has a few thousand triangles at most
            var poly = new List<KeyValuePair<double, KeyValuePair<PointF[], Color>>>();
            float mnx = float.MaxValue, mxx = float.MinValue, mny = float.MaxValue, mxy = float.MinValue;
            for (int fi = 0; fi < mesh.F.Count; fi += step)
            {
                var f = mesh.F[fi];
                var a = mesh.V[f[0]]; var b = mesh.V[f[1]]; var c = mesh.V[f[2]];
                var nrm = new P3((b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y), (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z), (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X));
                if (nrm.Len < 1e-14) continue;
                nrm = nrm.Unit;
                if (nrm.X * view.X + nrm.Y * view.Y + nrm.Z * view.Z > .05) continue;   // back-face culling
                // A wider range than the parts preview, 0.35 to 1.0, so the relief of a smooth
                // mesh shows.
                double sh = .35 + .65 * Math.Max(0, nrm.X * light.X + nrm.Y * light.Y + nrm.Z * light.Z);
                PointF[] pts = new PointF[3]; double dz = 0; int n = 0;
                foreach (var q in new[] { a, b, c })
                {
                    pts[n] = proj(q); dz += depth(q);
                    mnx = Math.Min(mnx, pts[n].X); mxx = Math.Max(mxx, pts[n].X);
                    mny = Math.Min(mny, pts[n].Y); mxy = Math.Max(mxy, pts[n].Y);
                    n++;
                }
                poly.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(dz / 3, new KeyValuePair<PointF[], Color>(pts, Shade(slot != null ? pal[slot[fi]] : single, sh))));
            }
            if (poly.Count == 0) return;
            float x0 = half + 10, x1 = w - half - 30, cs = Math.Min(x1 / Math.Max(.001f, mxx - mnx), (h - 80) / Math.Max(.001f, mxy - mny));
            float ox = x0 + (x1 - (mxx - mnx) * cs) / 2 - mnx * cs, oy = (h - (mxy - mny) * cs) / 2 - mny * cs;
            poly.Sort((p1, p2) => p2.Key.CompareTo(p1.Key));
            foreach (var pfc in poly)
            {
                PointF[] sp = new PointF[pfc.Value.Key.Length];
                for (int i = 0; i < sp.Length; i++) sp[i] = new PointF(pfc.Value.Key[i].X * cs + ox, pfc.Value.Key[i].Y * cs + oy);
                using (var brush = new SolidBrush(pfc.Value.Value)) g.FillPolygon(brush, sp);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the last photo; each earlier one was disposed in OpenPhoto.
            if (thumb != null) thumb.Dispose();
            base.OnFormClosed(e);
        }
    }
}
