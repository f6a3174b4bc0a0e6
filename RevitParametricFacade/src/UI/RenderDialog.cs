/*
 * Runs an AI render dialog over a captured Revit view. The constructor loads the capture and
 * builds grouped option controls, and each change refreshes the theme list and the credit costs.
 * OnGo packs the options into a dictionary and uploads the current source image on a background
 * thread. It downloads each returned image and passes the list to Rendered on the UI thread. The
 * field current picks the result to show, with -1 meaning the source alone; Draw paints that
 * result with a split slider and a thumbnail strip that ClickThumb hit-tests. Refining or loading
 * a file replaces source and its JPEG bytes for the next render, and closing the form disposes
 * every held image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Render with AI. Engine, resolution, theme, scene controls, style reference, generate up to 4 variations,
    /// drag the split slider to compare against the captured view, save / open the renders folder, or pick one
    /// of the results and keep refining it.
    /// </summary>
    public class RenderDialog : DialogBase
    {
        private readonly Autodesk.Revit.DB.Document doc;
        private readonly string viewName;

        /// <summary>
        /// The render input: an owned bitmap used for drawing and saving. LoadSource and the
        /// "again" action always replace it together with sourceBytes and sourceMime.
        /// </summary>
        private System.Drawing.Image source;
        /// <summary>
        /// JPEG re-encoding of source produced by AiChatWindow.Jpeg; this, not the bitmap, is what
        /// OnGo uploads.
        /// </summary>
        private byte[] sourceBytes;
        private string sourceMime = "image/png";
        /// <summary>
        /// Every downloaded render, kept across runs and appended in arrival order; the list owns
        /// the images until FormClosed disposes them.
        /// </summary>
        private readonly List<System.Drawing.Image> results = new List<System.Drawing.Image>();
        /// <summary>
        /// Index into results of the render on screen; -1 means only the source is shown and the
        /// slider is inactive.
        /// </summary>
        private int current = -1;
        /// <summary>
        /// Fraction of the image width, 0 to 1, where the slider sits; the source shows to its left
        /// and the render to its right.
        /// </summary>
        private float split = 0.5f;

        private ComboBox cEngine, cRes, cGroup, cTheme, cTime, cWeather, cSeason, cContext, cPeople, cCars, cGreen, cCamera, cRatio, cStrength;
        private Label lEngine, lCost, lRef;
        private TextBox tMaterials, tPrompt, tAvoid;
        private NumericUpDown nCount, nSeed;
        private CheckBox chkUpscale;

        /// <summary>
        /// Reference photo as JPEG bytes, with its file name kept only for the label; the Clear
        /// button nulls both.
        /// </summary>
        private byte[] refBytes;
        private string refName;
        /// <summary>
        /// Thumbnail rectangles from the last Draw: entry 0 is the source and entry i is results[i
        /// - 1], the mapping ClickThumb relies on.
        /// </summary>
        private List<RectangleF> thumbs = new List<RectangleF>();
        /// <summary>
        /// Group index whose themes currently fill cTheme; the starting -1 matches no group, so the
        /// first FillThemes always fills the list.
        /// </summary>
        private int themeGroup = -1;
        private bool dragging;
        /// <summary>
        /// Where the main image was drawn on the last paint, reused by the mouse handlers for
        /// hit-testing and by MoveSplit to map x to a fraction.
        /// </summary>
        private RectangleF imgRect;
        private bool busy;
        private string busyText = "";
        /// <summary>
        /// Spinner step; each tick adds 24 degrees to the arc start, so one full turn takes 15
        /// ticks, or 1.8 s at 120 ms.
        /// </summary>
        private int spin;
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 120 };
        /// <summary>
        /// Resolution index and upscale flag last written into the engine item labels; -1 forces
        /// the first relabel.
        /// </summary>
        private int namedRes = -1, namedUp = -1;

        protected override bool WidePreview { get { return true; } }

        private static string SaveDir
        {
            // Renders are kept under the user's Pictures folder; every writer calls
            // Directory.CreateDirectory first, because the folder may not exist yet.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Pelvatra Renders"); }
        }

        public RenderDialog(Autodesk.Revit.DB.Document doc, string capturedPng, string viewName)
            : base("AI Render", "Professional visualization of your Revit view · " + viewName, "Render")
        {
            this.doc = doc;
            this.viewName = viewName;
            // The capture is loaded before any control is built, and an unreadable file throws out
            // of the constructor.
            LoadSource(capturedPng);

            // ---- AI engine ----
            Panel gen = Section("AI engine");
            cEngine = Combo(gen, "Engine", EngName, true);
            lEngine = Note(gen, "", 34);
            cRes = Combo(gen, "Resolution", Res, true);
            nCount = Num(gen, "Variations", 1, 4, 0, 1);
            chkUpscale = Check(gen, "Upscale ×2 (print / large screens)");
            lCost = Note(gen, "", 22);
            lCost.ForeColor = DialogBase.Ink;
            lCost.Font = new System.Drawing.Font("Segoe UI Semibold", 9f);

            // ---- Theme (grouped) ----
            Panel theme = Section("Theme");
            cGroup = Combo(theme, "Collection", Groups, true);
            cTheme = Combo(theme, "Theme", new string[0], true);
            cStrength = Combo(theme, "Faithfulness to the model", StrengthN, true);

            // ---- Scene ----
            Panel scene = Section("Scene");
            cTime = Combo(scene, "Time of day", TimeN, true);
            cWeather = Combo(scene, "Weather", WeatherN, true);
            cSeason = Combo(scene, "Season", SeasonN, true);
            cContext = Combo(scene, "Surroundings", Contexts, true);
            cPeople = Combo(scene, "People", People, true);
            cCars = Combo(scene, "Cars", Cars, true);
            cGreen = Combo(scene, "Planting", Green, true);

            // ---- Camera and frame ----
            Panel cam = Section("Camera and frame");
            cCamera = Combo(cam, "Camera", CameraN, true);
            cRatio = Combo(cam, "Image shape", RatioN, true);

            // ---- Materials and notes ----
            Panel mat = Section("Materials and notes (any language)");
            tMaterials = TextArea(mat, "Materials (e.g. travertine, bronze fins, clear glass)", 52);
            tPrompt = TextArea(mat, "Anything else (mood, story, details...)", 64);
            tAvoid = TextArea(mat, "Avoid (e.g. cars, clutter, people on the roof)", 40);

            // ---- Style reference ----
            Panel refs = Section("Style reference (optional)");
            lRef = Note(refs, "Add a photo whose mood, colours and light you like. The building stays yours.", 34);
            // Clear drops both reference fields and then calls Changed, so the label and cost text
            // refresh.
            Buttons(refs, "Choose image...", PickReference, "Clear", delegate { refBytes = null; refName = null; Changed(); });
            nSeed = Num(refs, "Seed (0 = new every time)", 0, 999999, 0, 1);

            // ---- Image ----
            Panel io = Section("Image");
            Buttons(io, "Save image...", delegate { Action("save"); }, "Open renders folder", delegate { Action("folder"); });
            Buttons(io, "Continue from result", delegate { Action("again"); },
                    "Use an image file...", delegate { Action("file"); });
            Button(io, "Send to Midjourney (prompt + image)", SendToMidjourney);
            Note(io, "Midjourney has no official connection: Pelvatra copies a ready prompt and saves the image for your own Midjourney account.", 46);

            // Defaults: 2K, first collection, Exact, a few people, no cars, some planting, two
            // variations, seed 0. FillThemes and UpdateEngineInfo are called afterwards because
            // they read these selections.
            cEngine.SelectedIndex = 0;
            cRes.SelectedIndex = 1;
            cGroup.SelectedIndex = 0;
            cStrength.SelectedIndex = 0;
            cContext.SelectedIndex = 0;
            cPeople.SelectedIndex = 1;
            cCars.SelectedIndex = 0;
            cGreen.SelectedIndex = 1;
            Set(nCount, 2);
            Set(nSeed, 0);
            FillThemes();
            UpdateEngineInfo();
            if (CancelButtonCtl != null) CancelButtonCtl.Text = "Close";

            // compare slider: drag across the image (between renders), or click a thumbnail
            Preview.MouseDown += (o, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // thumbs and imgRect are in the coordinates Draw used, so the mouse point goes
                // through ViewPoint before any test.
                Point p = ViewPoint(e.Location);
                if (ClickThumb(p)) return;
                if (current < 0 || !imgRect.Contains(p)) return;
                dragging = true;
                MoveSplit(p.X);
            };
            Preview.MouseMove += (o, e) => { if (dragging) MoveSplit(ViewPoint(e.Location).X); };
            // Releasing any button ends a drag, even one started with the left button.
            Preview.MouseUp += (a, b) => dragging = false;
            tick.Tick += delegate { spin++; Redraw(); };
            // Disposes the rendered images and the source when the window closes; the spinner
            // timer is stopped first so it cannot redraw during disposal.
            FormClosed += delegate
            {
                tick.Stop();
                foreach (System.Drawing.Image im in results) im.Dispose();
                if (source != null) source.Dispose();
            };
            Info.Text = "Tip: a 3D view in Realistic or Shaded style with shadows gives the best result.";
        }

        /// <summary>
        /// Rebuilds cTheme from the Themes rows whose group column equals the selected collection,
        /// and selects the first. It does nothing while the group is unchanged, so the user's theme
        /// choice survives other option changes. Example: choosing Places (index 1) lists its ten
        /// rows with "Arabian desert" selected.
        /// </summary>
        private void FillThemes()
        {
            int g = Math.Max(0, cGroup.SelectedIndex);
            if (g == themeGroup) return;
            themeGroup = g;
            cTheme.Items.Clear();
            for (int i = 0; i < Themes.GetLength(0); i++)
                if (Themes[i, 0] == Groups[g]) cTheme.Items.Add(Themes[i, 2]);
            if (cTheme.Items.Count > 0) cTheme.SelectedIndex = 0;
        }

        /// <summary>
        /// Maps the cTheme index back to a key by walking the same rows in the same order
        /// FillThemes added them, counting matches in k. Example: Presentation with theme index 1
        /// passes "competition" at k 0 and returns "cinematic". With no theme selected, the index
        /// -1 never equals k and the result falls back to "daylight".
        /// </summary>
        private string ThemeKey()
        {
            int g = Math.Max(0, cGroup.SelectedIndex);
            int k = 0;
            for (int i = 0; i < Themes.GetLength(0); i++)
            {
                if (Themes[i, 0] != Groups[g]) continue;
                if (k == cTheme.SelectedIndex) return Themes[i, 1];
                k++;
            }
            return "daylight";
        }

        // per-image cost in USD by engine and resolution; one credit = $0.004
        private static readonly string[] EngKey = { "auto", "fast", "nano", "flux", "gpt", "gpt_hd", "nanopro", "nano21", "gpt25" };

        private static readonly string[] EngName =
        {
            "Auto (best quality)",
            "Pelvatra Fast",
            "Google Nano Banana 2",
            "Flux 2 Pro",
            "ChatGPT Image",
            "ChatGPT Image HD",
            "Google Nano Banana Pro",
            "Google Nano Banana 2.1",
            "ChatGPT Image 2.5 Flare"
        };

        /// <summary>
        /// Columns are 1K, 2K and 4K, indexed by the cRes selection in the same order as Res.
        /// </summary>
        private static readonly double[,] EngUsd =
        {
            { 0.23, 0.23, 0.23 },   // auto
            { 0.03, 0.03, 0.03 },   // fast
            { 0.08, 0.12, 0.16 },   // nano 2
            { 0.06, 0.08, 0.08 },   // flux pro
            { 0.06, 0.06, 0.06 },   // gpt
            { 0.23, 0.23, 0.23 },   // gpt hd
            { 0.16, 0.16, 0.30 },   // nano pro
            { 0.10, 0.14, 0.20 },   // nano 2.1
            { 0.23, 0.23, 0.23 }    // gpt 2.5
        };

        private static readonly string[] EngNote =
        {
            "Picks ChatGPT Image 2.5 Sunburst: the world's top-rated engine for realistic renders.",
            "The quickest and lowest cost. Good for trying ideas.",
            "Realistic light and materials, keeps the geometry well.",
            "Sharp, clean detail and natural colours.",
            "OpenAI's image model (ChatGPT). Strong on mood and styling.",
            "ChatGPT at its highest quality. Slower, the richest detail.",
            "Google's best: the most realistic result, up to 4K.",
            "Google's newest Nano Banana: photoreal light and materials, true to the model.",
            "OpenAI's newest image model, at its highest quality."
        };

        private static readonly string[] Res = { "1K (fast preview)", "2K (presentation)", "4K (print)" };

        // group, key, display name
        private static readonly string[,] Themes =
        {
            { "Photoreal", "daylight", "Daylight" },
            { "Photoreal", "golden", "Golden hour" },
            { "Photoreal", "sunrise", "Sunrise" },
            { "Photoreal", "dusk", "Blue hour / dusk" },
            { "Photoreal", "night", "Night lights" },
            { "Photoreal", "overcast", "Soft overcast" },
            { "Photoreal", "foggy", "Foggy morning" },
            { "Photoreal", "rain", "Rainy evening" },
            { "Photoreal", "winter", "Snowy winter" },
            { "Photoreal", "autumn", "Autumn colours" },
            { "Photoreal", "spring", "Spring blossom" },
            { "Photoreal", "magazine", "Architecture magazine" },
            { "Places", "desert", "Arabian desert" },
            { "Places", "urban", "Lively city street" },
            { "Places", "waterfront", "Waterfront city" },
            { "Places", "coastal", "Seaside / coastal" },
            { "Places", "garden", "Garden and greenery" },
            { "Places", "mountain", "Mountains" },
            { "Places", "tropical", "Tropical resort" },
            { "Places", "forest", "Nordic forest" },
            { "Places", "old_town", "Historic old town" },
            { "Places", "aerial", "Aerial / masterplan" },
            { "Presentation", "competition", "Competition (white sky)" },
            { "Presentation", "cinematic", "Cinematic film still" },
            { "Presentation", "midjourney", "Midjourney-style art" },
            { "Presentation", "dark_luxury", "Dark luxury campaign" },
            { "Presentation", "bw", "Black and white photo" },
            { "Presentation", "tilt_shift", "Tilt-shift miniature" },
            { "Interior", "interior_day", "Warm daylight" },
            { "Interior", "interior_luxury", "Luxury evening" },
            { "Interior", "interior_scandi", "Scandinavian" },
            { "Interior", "interior_japandi", "Japandi" },
            { "Interior", "interior_industrial", "Industrial loft" },
            { "Interior", "interior_majlis", "Arabic majlis" },
            { "Interior", "interior_night", "Cosy night" },
            { "Models and drawings", "white_model", "White card model" },
            { "Models and drawings", "wood_model", "Wood model" },
            { "Models and drawings", "clay", "Clay render" },
            { "Models and drawings", "watercolor", "Watercolor" },
            { "Models and drawings", "pencil", "Pencil sketch" },
            { "Models and drawings", "marker", "Marker rendering" },
            { "Models and drawings", "ink", "Ink line drawing" },
            { "Models and drawings", "collage", "Architectural collage" },
            { "Models and drawings", "diagram", "Pastel diagram" },
            { "Moods", "brutalist", "Brutalist" },
            { "Moods", "futuristic", "Futuristic glow" },
            { "Moods", "solarpunk", "Solarpunk green" },
            { "Moods", "neon", "Neon cyber night" }
        };

        private static readonly string[] Groups = { "Photoreal", "Places", "Presentation", "Interior", "Models and drawings", "Moods" };
        /// <summary>
        /// Each K array is parallel to the N array below it. An empty key (index 0) means "leave it
        /// to the theme" and is sent as an empty string; StrengthK has no such entry, so one of the
        /// three strengths is always sent.
        /// </summary>
        private static readonly string[] TimeK = { "", "morning", "noon", "golden", "dusk", "night" };
        private static readonly string[] TimeN = { "As the theme", "Morning", "Noon", "Golden hour", "Blue hour", "Night" };
        private static readonly string[] WeatherK = { "", "clear", "clouds", "fog", "rain", "snow" };
        private static readonly string[] WeatherN = { "As the theme", "Clear sky", "Dramatic clouds", "Light fog", "Rain", "Snow" };
        private static readonly string[] SeasonK = { "", "spring", "summer", "autumn", "winter" };
        private static readonly string[] SeasonN = { "As the theme", "Spring", "Summer", "Autumn", "Winter" };
        private static readonly string[] CameraK = { "", "wide", "normal", "tele", "low", "eye", "aerial" };
        private static readonly string[] CameraN = { "As in the view", "Wide angle 24 mm", "Natural 35 mm", "Telephoto 85 mm", "Low angle, dramatic", "Eye level", "Aerial / drone" };
        private static readonly string[] RatioK = { "", "16:9", "3:2", "4:3", "1:1", "4:5", "9:16", "21:9" };
        private static readonly string[] RatioN = { "Same as the view", "16:9 (screen)", "3:2 (photo)", "4:3", "1:1 (square)", "4:5 (Instagram)", "9:16 (story)", "21:9 (cinema)" };
        private static readonly string[] StrengthK = { "exact", "balanced", "creative" };
        private static readonly string[] StrengthN = { "Exact: keep my geometry", "Balanced: refine details", "Creative: free interpretation" };
        /// <summary>
        /// Surroundings, people, cars and planting have no key arrays; Options sends the chosen
        /// display text itself.
        /// </summary>
        private static readonly string[] Contexts =
        {
            "Keep what is in the view",
            "City street with neighbouring buildings",
            "Gulf city / modern Arabian context",
            "Desert landscape",
            "Seaside promenade",
            "Park with mature trees",
            "Mountains in the background",
            "Old town / historic souq",
            "Suburban villas",
            "University campus"
        };
        private static readonly string[] People = { "None", "A few people", "Lively, many people" };
        private static readonly string[] Cars = { "None", "A few parked cars", "Busy street traffic" };
        private static readonly string[] Green = { "As in the view", "Some trees and planting", "Lush landscape" };

        private static int Credits(int engine, int res, bool upscale)
        {
            double usd = EngUsd[engine, res] + (upscale ? 0.02 : 0);
            // Rounds up to whole blocks of 5 credits, with a floor of 5. Example: Nano Banana 2 at
            // 2K is $0.12, and 0.12 / 0.004 = 30 credits; with upscale it is $0.14, or 35 credits;
            // Pelvatra Fast at $0.03 is 7.5 credits, rounded up to 10. The 1e-9 stops a quotient
            // that should be exactly 6 but comes out a hair above it from jumping to the next
            // block.
            return Math.Max(5, (int)Math.Ceiling(usd / 0.004 / 5.0 - 1e-9) * 5);
        }

        /// <summary>
        /// Shows the selected engine's note and the total cost. Engine item labels are rewritten
        /// only when resolution or upscale changed; afterwards the selection is set back to e so
        /// relabelling keeps the user's choice. Example: Nano Banana 2.1 at 4K with upscale is
        /// $0.22, or 55 credits, so three variations read "Cost: 165 credits (3 × 55)".
        /// </summary>
        private void UpdateEngineInfo()
        {
            int e = Math.Max(0, cEngine.SelectedIndex);
            int rs = Math.Max(0, cRes.SelectedIndex);
            int up = chkUpscale.Checked ? 1 : 0;
            // the engine list names each engine's per-image cost, so someone who never
            // reads the page below still sees what each choice actually spends
            if (rs != namedRes || up != namedUp)
            {
                namedRes = rs; namedUp = up;
                for (int i = 0; i < EngName.Length; i++)
                    cEngine.Items[i] = EngName[i] + "  ·  " + Credits(i, rs, up == 1) + " credits";
                cEngine.SelectedIndex = e;
            }
            int n = (int)nCount.Value;
            int perImage = Credits(e, rs, chkUpscale.Checked);
            lEngine.Text = EngNote[e];
            lCost.Text = "Cost: " + (perImage * n) + " credits  (" + n + " × " + perImage + ")";
        }

        /// <summary>
        /// Runs on any option change: refreshes the theme list, the costs and the reference label.
        /// lRef is checked for null because it is created partway through the constructor.
        /// </summary>
        protected override void OnChanged() { FillThemes(); UpdateEngineInfo(); if (lRef != null) lRef.Text = refBytes == null ? "Add a photo whose mood, colours and light you like. The building stays yours." : "Reference: " + refName; }

        /// <summary>
        /// Loads the chosen photo, stores it as JPEG through AiChatWindow.Jpeg and keeps the file
        /// name. Any failure shows the message and leaves the previous reference unchanged, since
        /// refBytes is assigned only after a successful encode.
        /// </summary>
        private void PickReference()
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp|All files|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (var im = System.Drawing.Image.FromFile(d.FileName))
                        refBytes = AiChatWindow.Jpeg(im, 1536);
                    refName = Path.GetFileName(d.FileName);
                    Changed();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pelvatra"); }
            }
        }

        /// <summary>
        /// Reads the whole file into memory and copies it into a new Bitmap, so neither the file
        /// nor the stream must stay open for the image to live. The old source is disposed only
        /// after the new one has loaded, so a failing file leaves the dialog as it was.
        /// </summary>
        private void LoadSource(string path)
        {
            System.Drawing.Image loaded;
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
            using (var tmp = System.Drawing.Image.FromStream(ms))
                loaded = new Bitmap(tmp);
            if (source != null) source.Dispose();
            source = loaded;
            sourceBytes = AiChatWindow.Jpeg(source, 2048);
            sourceMime = "image/jpeg";
        }

        /// <summary>
        /// Converts a drawing x into a split fraction. Example: with imgRect from 12 wide 400, x
        /// 212 gives 0.5, and anything past the edges clamps to 0 or 1. Max(1, …) avoids dividing
        /// by zero before the first paint.
        /// </summary>
        private void MoveSplit(int x)
        {
            float t = (x - imgRect.Left) / Math.Max(1, imgRect.Width);
            split = Math.Max(0f, Math.Min(1f, t));
            Redraw();
        }

        /// <summary>
        /// Thumbnail i selects results[i - 1], and the first thumbnail selects the source. A render
        /// starts with the slider at the middle; the source gets 1, which Draw ignores while
        /// current is -1.
        /// </summary>
        private bool ClickThumb(Point p)
        {
            for (int i = 0; i < thumbs.Count; i++)
            {
                if (!thumbs[i].Contains(p)) continue;
                current = i - 1;                    // -1 = the captured view
                split = current >= 0 ? 0.5f : 1f;
                Redraw();
                return true;
            }
            return false;
        }

        protected override void OnAccept() { } // Render button (OnGo) is the action

        /// <summary>
        /// Returns "" when nothing is selected or the index runs past the key table.
        /// </summary>
        private static string Pick(string[] keys, ComboBox c)
        {
            int i = c.SelectedIndex;
            return i >= 0 && i < keys.Length ? keys[i] : "";
        }

        /// <summary>
        /// Collects every control value into the request dictionary sent by OnGo and reused by
        /// SendToMidjourney. People and cars send explicit "no people" / "no cars" at index 0,
        /// while greenery and context send "" for "as in the view". Width and height fall back to
        /// 16 × 9 without a source, keeping an aspect ratio. Seed is added only when above 0, and
        /// the reference only when one is chosen.
        /// </summary>
        private Dictionary<string, object> Options()
        {
            int engine = Math.Max(0, cEngine.SelectedIndex);
            var o = MiniJson.Obj(
                "engine", engine == 0 ? "auto" : EngKey[engine],
                "resolution", new[] { "1K", "2K", "4K" }[Math.Max(0, cRes.SelectedIndex)],
                "style", ThemeKey(),
                "strength", Pick(StrengthK, cStrength),
                "time", Pick(TimeK, cTime),
                "weather", Pick(WeatherK, cWeather),
                "season", Pick(SeasonK, cSeason),
                "camera", Pick(CameraK, cCamera),
                "ratio", Pick(RatioK, cRatio),
                "context", cContext.SelectedIndex > 0 ? (string)cContext.SelectedItem : "",
                "people", cPeople.SelectedIndex == 0 ? "no people" : (string)cPeople.SelectedItem,
                "cars", cCars.SelectedIndex == 0 ? "no cars" : (string)cCars.SelectedItem,
                "greenery", cGreen.SelectedIndex == 0 ? "" : (string)cGreen.SelectedItem,
                "materials", tMaterials.Text.Trim(),
                "prompt", tPrompt.Text.Trim(),
                "negative", tAvoid.Text.Trim(),
                "count", (int)nCount.Value,
                "upscale", chkUpscale.Checked,
                "width", source != null ? source.Width : 16, "height", source != null ? source.Height : 9);
            if (nSeed.Value > 0) o["seed"] = (int)nSeed.Value;
            if (refBytes != null) { o["reference"] = Convert.ToBase64String(refBytes); o["referenceMime"] = "image/jpeg"; }
            return o;
        }

        /// <summary>
        /// Checks the cloud setup and AI access, then reads every option, the source bytes and the
        /// engine name on the UI thread before the worker starts. The worker therefore never
        /// touches controls, and a later "again" or "file" cannot change what this run uploads. The
        /// busy flag blocks a second run until Rendered clears it.
        /// </summary>
        protected override bool OnGo()
        {
            if (busy) return false;
            if (!PelvatraCloud.Configured) { MessageBox.Show(this, "Pelvatra Cloud is not set up (cloud.json next to the plugin). Rendering runs through your Pelvatra server.", "Pelvatra"); return false; }
            if (!PelvatraCloud.EnsureAi(this)) return false;
            var opt = Options();
            byte[] img = sourceBytes; string mime = sourceMime;
            string engName = EngName[Math.Max(0, cEngine.SelectedIndex)];
            busy = true; GoButton.Enabled = false; busyText = "Rendering with " + (cEngine.SelectedIndex == 0 ? "ChatGPT Image 2.5 Sunburst" : engName); tick.Start();
            SafeThreads.Make(new Action(delegate ()
            {
                string err = null;
                var got = new List<System.Drawing.Image>();
                int remaining = -1;
                try
                {
                    // Blocks on the server; remaining receives the credit balance, or stays -1.
                    var urls = PelvatraCloud.Render(img, mime, opt, out remaining);
                    int n = 0;
                    foreach (string u in urls)
                    {
                        n++;
                        // index is a fresh variable each pass, so each queued label update shows
                        // its own number instead of the final value of n.
                        int index = n;
                        // Label updates are posted to the UI thread with BeginInvoke; the worker
                        // does not wait for them.
                        BeginInvoke(new Action(delegate { busyText = "Downloading " + index + " / " + urls.Count; }));
                        byte[] data = PelvatraCloud.Download(u);
                        using (var ms = new MemoryStream(data))
                        using (var tmp = System.Drawing.Image.FromStream(ms))
                            got.Add(new Bitmap(tmp));
                        try // also keep a copy on disk, so renders are not lost if the app closes
                        {
                            Directory.CreateDirectory(SaveDir);
                            File.WriteAllBytes(Path.Combine(SaveDir, Stamp() + "-" + index + ".jpg"), data);
                        }
                        catch { }
                    }
                }
                catch (Exception ex) { err = ex.Message; Log.Write("render error: " + ex.Message); }
                // BeginInvoke can throw once the window has closed; the result is then dropped
                // silently.
                try
                {
                    BeginInvoke(new Action(delegate { Rendered(got, err, remaining); }));
                }
                catch { }
            })).Start();
            return false; // stay open while rendering in the background
        }

        // The renders handed back (or the error), shown on the UI thread: the first new one beside the view.
        internal void Rendered(List<System.Drawing.Image> got, string err, int remaining)
        {
            busy = false; GoButton.Enabled = true; tick.Stop();
            if (err != null)
            {
                MessageBox.Show(this, err, "Pelvatra render");
                Redraw();
                return;
            }
            results.AddRange(got);
            current = results.Count - got.Count;
            split = 0.5f;
            Info.Text = got.Count + " render(s) · saved in Pictures\\Pelvatra Renders" + (remaining >= 0 ? " · " + remaining + " credits left" : "") + " · drag on the image to compare";
            Redraw();
        }

        /// <summary>
        /// Builds a text prompt from the same Options through PelvatraCloud.RenderPrompt and saves
        /// the image on screen (the selected render or the source) as JPEG in SaveDir. It then
        /// copies the prompt to the clipboard and opens Explorer on the file and the service's
        /// page. Either launch may fail without stopping the instructions that follow.
        /// </summary>
        private void SendToMidjourney()
        {
            if (!PelvatraCloud.Configured || !PelvatraCloud.EnsureAi(this)) return;
            try
            {
                string prompt = PelvatraCloud.RenderPrompt(Options());
                var img = (current >= 0 ? results[current] : source);
                Directory.CreateDirectory(SaveDir);
                string file = Path.Combine(SaveDir, "for-midjourney-" + Stamp() + ".jpg");
                img.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
                Clipboard.SetText(prompt);
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); } catch { }
                try { Process.Start(new ProcessStartInfo("https://www.midjourney.com/imagine") { UseShellExecute = true }); } catch { }
                MessageBox.Show(this, "The Midjourney prompt is copied and the image is saved:\n" + file
                    + "\n\nIn Midjourney: drag the image into the prompt bar (as an image prompt), then paste the prompt (Ctrl+V) and press Enter."
                    + "\n\nMidjourney renders in your own Midjourney account - no Pelvatra credits are used.",
                    "Send to Midjourney");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pelvatra"); }
        }

        /// <summary>
        /// Local time to the second, used in every saved file name.
        /// </summary>
        private static string Stamp() { return DateTime.Now.ToString("yyyyMMdd-HHmmss"); }

        /// <summary>
        /// Dispatches the Image section buttons; any unrecognised value, which includes "folder",
        /// opens the renders folder.
        /// </summary>
        private void Action(string what)
        {
            if (what == "save")
            {
                SaveRender();
            }
            else if (what == "again")
            {
                if (current < 0) { MessageBox.Show(this, "Render first, then choose a result to continue from.", "Pelvatra"); return; }
                // The selected render becomes the new source. It is copied into a new Bitmap so
                // that disposing source later never disposes an entry of results. current is left
                // as it was, so the render still shows over the new source.
                sourceBytes = AiChatWindow.Jpeg(results[current], 2048);
                sourceMime = "image/jpeg";
                if (source != null) source.Dispose();
                source = new Bitmap(results[current]);
                // Strength is reset to Exact, since the starting image already carries the design.
                cStrength.SelectedIndex = 0; // the render already includes the model - keep it
                Info.Text = "The selected render is now the starting image - describe the change in 'Anything else' and press Render.";
                Redraw();
            }
            else if (what == "file")
            {
                using (var d = new OpenFileDialog())
                {
                    d.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp|All files|*.*";
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        // current becomes -1, so the newly loaded file shows alone; if LoadSource
                        // fails, the old source and selection stay.
                        try { LoadSource(d.FileName); current = -1; Redraw(); }
                        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pelvatra"); }
                    }
                }
            }
            else
            {
                // Opens the folder through the shell; failures are ignored.
                try { Directory.CreateDirectory(SaveDir); Process.Start(new ProcessStartInfo(SaveDir) { UseShellExecute = true }); } catch { }
            }
        }

        // ---------------- drawing: the captured view  |  the AI render, with a slider ----------------

        protected override void Draw(System.Drawing.Graphics g, int w, int h)
        {
            if (source == null) return;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // A 74 px strip is kept for thumbnails only after the first render exists.
            int bottom = results.Count > 0 ? 74 : 0;
            System.Drawing.Image result = current >= 0 && current < results.Count ? results[current] : null;
            System.Drawing.Image shown = result ?? source;
            // Fits the shown image inside the area with 12 px margins, keeping its aspect.
            // Example: a 1000 × 700 area, a 74 px strip and a 1600 × 900 image give scale
            // min(976/1600, 602/900) = 0.61. That makes 976 × 549 at x0 12, y0 38.5.
            float scale = Math.Min((w - 24f) / shown.Width, (h - 24f - bottom) / shown.Height);
            float iw = shown.Width * scale, ih = shown.Height * scale;
            float x0 = (w - iw) / 2f, y0 = (h - bottom - ih) / 2f;
            imgRect = new RectangleF(x0, y0, iw, ih);

            if (result == null)
            {
                g.DrawImage(source, imgRect);
            }
            else
            {
                // The render fills imgRect, then the source is drawn into the same rectangle
                // clipped to the left of the cut. Both are scaled to the render's frame.
                g.DrawImage(result, imgRect);
                float cut = x0 + iw * split;
                RectangleF leftRect = new RectangleF(x0, y0, cut - x0, ih);
                // When the slider sits at the left edge, there is nothing of the source to draw.
                if (leftRect.Width > 1)
                {
                    var prev = g.Clip;
                    g.SetClip(leftRect);
                    g.DrawImage(source, imgRect);
                    g.Clip = prev;
                }
                // slider line + handle
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // A wide pale line under a thin dark one keeps the slider visible over both light
                // and dark images.
                using (var shade = new Pen(Color.FromArgb(170, 255, 255, 255), 4)) g.DrawLine(shade, cut, y0, cut, y0 + ih);
                using (var dark = new Pen(Color.FromArgb(230, 24, 24, 26), 1.6f)) g.DrawLine(dark, cut, y0, cut, y0 + ih);
                float cy = y0 + ih / 2f, hr = 13;
                using (var sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(sh, cut - hr + 1.5f, cy - hr + 2f, hr * 2, hr * 2);
                using (var dot = new SolidBrush(Color.FromArgb(24, 24, 26))) g.FillEllipse(dot, cut - hr, cy - hr, hr * 2, hr * 2);
                using (var ring = new Pen(Color.FromArgb(235, 255, 255, 255), 2)) g.DrawEllipse(ring, cut - hr, cy - hr, hr * 2, hr * 2);
                Pen arrowPen = new Pen(Color.White, 1.9f);
                arrowPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                arrowPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                arrowPen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                using (Pen arrow = arrowPen)
                {
                    // Two chevrons inside the round handle, pointing left and right.
                    g.DrawLines(arrow, new[] { new PointF(cut - 3, cy - 4), new PointF(cut - 6.5f, cy), new PointF(cut - 3, cy + 4) });
                    g.DrawLines(arrow, new[] { new PointF(cut + 3, cy - 4), new PointF(cut + 6.5f, cy), new PointF(cut + 3, cy + 4) });
                }
                using (var f = new Font("Segoe UI Semibold", 8f))
                {
                    // Draws a caption box at the top of the image: "REVIT" at the left edge and
                    // "AI RENDER" right-aligned. The 22 px covers the box's 14 px padding plus an
                    // 8 px margin.
                    Action<string, float> tag = delegate (string t, float cx)
                    {
                        SizeF s = g.MeasureString(t, f);
                        var r = new RectangleF(cx, y0 + 6, s.Width + 14, s.Height + 4);
                        using (var b = new SolidBrush(Color.FromArgb(150, 12, 12, 14))) g.FillRectangle(b, r);
                        using (var t2 = new SolidBrush(Color.FromArgb(240, 255, 255, 255))) g.DrawString(t, f, t2, r.X + 7, r.Y + 2);
                    };
                    tag("REVIT", x0 + 8);
                    tag("AI RENDER", x0 + iw - g.MeasureString("AI RENDER", f).Width - 22);
                }
            }

            // thumbnails: the view + all renders (newest last)
            thumbs = new List<RectangleF>();
            if (results.Count > 0)
            {
                float x = 12, th = bottom - 14; float ty = h - bottom + 6;
                // Starts at -1 so the source comes first, matching the i - 1 mapping in
                // ClickThumb. The thumbs list is rebuilt on every paint.
                for (int i = -1; i < results.Count; i++)
                {
                    System.Drawing.Image im = i < 0 ? source : results[i];
                    // Each thumbnail keeps its image's aspect at a height of 60 px (74 - 14).
                    float tw = th * im.Width / Math.Max(1f, im.Height);
                    var rr = new RectangleF(x, ty, tw, th);
                    g.DrawImage(im, rr);
                    using (var p = new Pen(i == current ? DialogBase.Gold : Color.FromArgb(80, 255, 255, 255), i == current ? 3 : 1))
                        g.DrawRectangle(p, rr.X, rr.Y, rr.Width, rr.Height);
                    thumbs.Add(rr);
                    x += tw + 8;
                    // Stops once the strip passes w - 40; renders further along get no thumbnail
                    // and cannot be clicked.
                    if (x > w - 40) break;
                }
            }

            // While rendering, darkens the image and draws a 270° arc whose start moves with spin.
            // Example: spin 20 starts at 480 % 360 = 120°.
            if (busy)
            {
                using (var shade = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) g.FillRectangle(shade, imgRect);
                float cx = x0 + iw / 2f, cy = y0 + ih / 2f;
                Pen spinPen = new Pen(DialogBase.Gold, 4);
                spinPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                spinPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                using (Pen pen = spinPen)
                    g.DrawArc(pen, cx - 22, cy - 22, 44, 44, (spin * 24) % 360, 270);
                using (var f = new Font("Segoe UI", 10f))
                using (var br = new SolidBrush(DialogBase.Cream))
                {
                    SizeF s = g.MeasureString(busyText + "...", f);
                    g.DrawString(busyText + "...", f, br, cx - s.Width / 2f, cy + 32);
                }
            }
        }

        // ---------------- save: ask for file type; JPEG, PNG or PDF ----------------

        private void SaveRender()
        {
            // Saves whatever is on screen: the selected render, or the source when none is
            // selected.
            System.Drawing.Image img = current >= 0 && current < results.Count ? results[current] : source;
            if (img == null) { MessageBox.Show(this, "There is no image to save yet.", "Pelvatra"); return; }
            // Failing to create the folder is ignored; the dialog still opens.
            try { Directory.CreateDirectory(SaveDir); } catch { }
            using (var d = new SaveFileDialog())
            {
                d.Filter = "JPEG image (*.jpg)|*.jpg|PNG image (*.png)|*.png|PDF document (*.pdf)|*.pdf";
                d.FileName = "Pelvatra render " + Stamp();
                d.InitialDirectory = SaveDir;
                d.AddExtension = true;
                d.DefaultExt = "jpg";
                d.Title = "Save the render";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string file = d.FileName;
                // FilterIndex is 1-based: 3 is PDF, 2 is PNG, anything else JPEG. The extension is
                // appended only when the typed name lacks a known one. Example: "view.final" with
                // the PNG filter becomes "view.final.png", while "a.png" under the JPEG filter
                // keeps its name.
                string ext = d.FilterIndex == 3 ? ".pdf" : d.FilterIndex == 2 ? ".png" : ".jpg";
                string have = (Path.GetExtension(file) ?? "").ToLowerInvariant();
                if (have != ".jpg" && have != ".jpeg" && have != ".png" && have != ".pdf") file += ext;
                try
                {
                    // A copy is passed to ImageExport.Save and disposed right after, leaving the
                    // shown image untouched.
                    using (var copy = new Bitmap(img)) ImageExport.Save(copy, file);
                    Info.Text = "Saved: " + file;
                }
                catch (Exception ex) { MessageBox.Show(this, "The image could not be saved: " + ex.Message, "Pelvatra"); }
            }
        }
    }
}
