/*
 * Collects the settings for text or a traced logo placed on a wall, and returns them as a
 * TextParameters in Result. The constructor builds the controls in sections through the DialogBase
 * helpers, fills them from the initial parameters under Loading, and wires dragging in the preview
 * to the position fields. Read turns the current controls into a fresh TextParameters; Draw calls
 * it on each repaint to show the wall, the glyphs and a section inset, and OnAccept calls it to
 * store Result. The constructor that takes canPick can open without a wall and adds a Pick wall
 * bar; SetWall later supplies the wall size, and until then live building and Go are blocked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // ============================================================ text on wall
    public class TextDialog : DialogBase
    {
        /// <summary>
        /// Set only by OnAccept, which also runs just before the Pick wall bar closes the dialog
        /// with DialogResult.Yes.
        /// </summary>
        public TextParameters Result;

        // the wall may be picked later, when the dialog has already opened
        private bool hasWall = true;
        /// <summary>
        /// Wall size in metres. The constructor never leaves these at zero or below, so the preview
        /// scale in Draw and the drag maths always divide by a positive length.
        /// </summary>
        private double wallL, wallH;

        private TextBox tText;
        private ComboBox cFont, cAlign, cMode, cMat, cLang, cSide;
        private NumericUpDown nHt, nDepth, nX, nY, nLine, nOff, nRot, nTrack;
        private CheckBox chkBold, chkMirror;
        // logo (pixel tracing)
        private ComboBox cSource, cLogoMode;
        private NumericUpDown nThr, nDetail;
        private Label logoLbl;
        private PillButton bLoad;
        private Panel sText;
        // the lists
        private readonly int bundledCount;
        /// <summary>
        /// The same list, in the same order, that fills cFont, so an index from IndexOf is also the
        /// combo index.
        /// </summary>
        private readonly List<string> fontList;

        public TextDialog(TextParameters init, double wallLengthM, double wallHeightM,
                          List<MaterialInfo> mats, string title)
            : base(title ?? "Facade text",
                   "Text or your logo on the wall" +
                   "   ·   wall " + wallLengthM.ToString("0.00") + " m × " + wallHeightM.ToString("0.00") + " m",
                   title == "Edit text" ? "Update text" : "Add text", mats)
        {
            // A non-positive size only sets the preview size: a length of 0 gives a 12 m wall to
            // draw on, and a height of 0 gives 6 m.
            wallL = wallLengthM > 0 ? wallLengthM : 12;
            wallH = wallHeightM > 0 ? wallHeightM : 6;
            var p = init ?? new TextParameters();
            // FontNames puts the bundled fonts first, and bundledCount tells how many of them lead
            // the list; the DrawItem handler uses this to mark them.
            var fonts = fontList = TextModel.FontNames(out bundledCount);

            // ---------------------------------------------------- text or logo
            var ts = Section("Text or logo");
            cSource = Combo(ts, "Make", new string[] {
                "Text (letters in any language)",
                "Logo image (PNG / JPG traced into 3D)" }, true);
            bLoad = Button(ts, "Load the logo image...", delegate { LoadLogo(); }, true);
            logoLbl = Note(ts, "", 22);
            cLogoMode = Combo(ts, "What is the logo", new string[] {
                "Auto (transparent background or dark parts)",
                "The dark parts", "The light parts" }, true);
            // Shown only when the logo mode is not Auto, because OnChanged hides it for index 0.
            nThr = Num(ts, "Ink threshold (% brightness)", 1, 99, 0, 5);
            nDetail = Num(ts, "Detail (0 smooth ... 100 every pixel)", 0, 100, 0, 5);

            // ---------------------------------------------------- text
            var tp = sText = Section("Text");
            var langNames = new List<string>();
            // Column 0 of each Languages row is its display name, so a cLang index is also a
            // Languages row index.
            foreach (var l in Languages) langNames.Add(l[0]);
            cLang = Combo(tp, "Language (any script: Arabic, Persian, Hebrew, Chinese, Hindi ...)",
                          langNames.ToArray(), true);
            tText = TextArea(tp, "Text (any language, Enter = new line)", 70);
            // Enter then adds a line break inside the box instead of pressing the dialog's default
            // button.
            tText.AcceptsReturn = true;
            cFont = Combo(tp, "Font (" + bundledCount + " Pelvatra fonts + installed fonts)",
                          fonts.ToArray(), true);
            // With owner drawing the handler below paints every entry, so it can mark fonts and
            // keep all rows the same 22 px high.
            cFont.DrawMode = DrawMode.OwnerDrawFixed;
            cFont.ItemHeight = 22;
            cFont.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                e.DrawBackground();
                // DrawItem can arrive with index -1 when there is no item to paint; then only the
                // background is drawn.
                if (e.Index >= 0)
                {
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    string nm = (string)cFont.Items[e.Index];
                    // the first ones are our own fonts: marked with a dot
                    if (e.Index < bundledCount)
                        using (var b = new SolidBrush(sel ? Color.White : Gold))
                            e.Graphics.FillEllipse(b, e.Bounds.X + 6, e.Bounds.Y + e.Bounds.Height / 2 - 3, 6, 6);
                    ItemText(e, nm, e.Bounds.X + 18, sel ? SystemColors.HighlightText : Ink);
                }
            };
            chkBold = Check(tp, "Bold (when the font has it)");

            var ps = Section("Size and position");
            nHt = Num(ps, "Letter height (m)", 0.02M, 50, 2, 0.05M);
            nDepth = Num(ps, "Depth (m)", 0.005M, 2, 3, 0.01M);
            nX = Num(ps, "Position along wall (%)", -50, 150, 1, 1);
            nY = Num(ps, "Height above base (m)", -50, 500, 2, 0.1M);
            cAlign = Combo(ps, "Align", new string[] { "Left", "Center", "Right" }, false);
            nLine = Num(ps, "Line spacing (× text height)", 0.8M, 5, 2, 0.05M);
            nTrack = Num(ps, "Letter spacing (% of height)", -20, 300, 0, 5);

            var bs = Section("Side, mirror and rotation");
            cSide = Combo(bs, "Wall side", new string[] { "Exterior (outside)", "Interior (inside)" }, true);
            chkMirror = Check(bs, "Mirror (reads correctly from behind glass)");
            nRot = Num(bs, "Rotation (°)", -360, 360, 1, 5);

            var os = Section("Output and material");
            cMode = Combo(os, "Mode", new string[]
            {
                "Raised letters", "Engraved", "Cut through wall"
            }, false);
            nOff = Num(os, "Gap from wall (m)", 0, 2, 3, 0.001M);
            cMat = MaterialCombo(os, "Material (type parameter)");

            // The controls are filled while Loading is set, so handlers that check Loading do not
            // react to each value as it is loaded.
            Loading = true;
            // Text is stored with bare newlines, but the multiline TextBox needs CRLF to show line
            // breaks; Read turns CRLF back into bare newlines.
            tText.Text = p.Text.Replace("\n", "\r\n");
            int fi = fonts.IndexOf(p.Font);
            // A font that is not on the list falls back to the first entry.
            cFont.SelectedIndex = fi >= 0 ? fi : 0;
            chkBold.Checked = p.Bold;
            Set(nHt, p.Height); Set(nDepth, p.Depth); Set(nX, p.PosX); Set(nY, p.PosY);
            // Align and Mode are stored as enum values and used directly as combo indices, so the
            // combo items must stay in enum order.
            cAlign.SelectedIndex = (int)p.Align;
            Set(nLine, p.LineSpacing); Set(nTrack, p.LetterSpacing);
            cMode.SelectedIndex = (int)p.Mode;
            Set(nOff, p.Offset);
            SelectMaterial(cMat, p.Material);
            cSide.SelectedIndex = p.OtherSide ? 1 : 0;
            chkMirror.Checked = p.Mirror;
            Set(nRot, p.Rotation);
            int li = 0;
            // The stored language is matched by display name, and the last matching row wins; with
            // no match the combo stays on row 0, Auto.
            for (int i = 0; i < Languages.Length; i++) if (Languages[i][0] == p.Language) li = i;
            cLang.SelectedIndex = li;
            // The handler is attached after the initial selection is set, so loading the dialog
            // never replaces the stored text or font.
            cLang.SelectedIndexChanged += delegate { if (!Loading) ApplyLanguage(); };

            // logo (pixel tracing)
            logoImage = p.LogoImage ?? "";
            logoName = p.LogoName ?? "";
            cSource.SelectedIndex = p.Source == "Logo" ? 1 : 0;
            // Clamped to 0..2 so a stored value outside the three items cannot make SelectedIndex
            // throw.
            cLogoMode.SelectedIndex = Math.Max(0, Math.Min(2, p.LogoMode));
            Set(nThr, p.LogoThreshold);
            Set(nDetail, p.LogoDetail);

            // -------- the text, grabbed in the preview and dragged to place --
            Preview.Cursor = Cursors.SizeAll;
            Preview.MouseDown += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    // Positions are kept in ViewPoint coordinates, and the rounding remainders are
                    // reset so a new drag starts without the leftover from the last one.
                    dragText = true; dragLast = ViewPoint(e.Location);
                    dragRemX = 0; dragRemY = 0;
                    Preview.Cursor = Cursors.Hand;
                }
            };
            Preview.MouseMove += delegate(object o, MouseEventArgs e)
            {
                // lastSc is set by Draw and is 0 until the first paint, so dragging does nothing
                // before the preview has been drawn.
                if (!dragText || lastSc <= 0f || wallL <= 0) return;
                Point p2 = ViewPoint(e.Location);
                // The pixel change becomes metres through the preview scale and then a percentage
                // of the wall length. For example, 50 px at 40 px/m on a 12 m wall is 1.25 m,
                // which is about 10.42 %.
                double dx = (p2.X - dragLast.X) / lastSc / wallL * 100.0;
                double dy = -(p2.Y - dragLast.Y) / lastSc;   // upward is up the wall
                dragLast = p2;
                // Both fields change under Loading so their own change events do not each trigger
                // an update; one Changed call follows instead.
                bool was = Loading; Loading = true;
                try
                {
                    // NumericUpDown.Value throws outside Minimum..Maximum, so each value is
                    // clamped first. Rounding to one decimal keeps small drags from piling up long
                    // fractions; the part lost to rounding is carried into the next move.
                    decimal tx = nX.Value + (decimal)(dx + dragRemX), ty = nY.Value + (decimal)(dy + dragRemY);
                    // Example: a new X of 10.43 is stored as 10.4, and the 0.03 is added to the
                    // next move. The remainder is taken before clamping.
                    dragRemX = (double)(tx - Math.Round(tx, 1)); dragRemY = (double)(ty - Math.Round(ty, 1));
                    nX.Value = Math.Round(Math.Min(nX.Maximum, Math.Max(nX.Minimum, tx)), 1);
                    nY.Value = Math.Round(Math.Min(nY.Maximum, Math.Max(nY.Minimum, ty)), 1);
                }
                finally { Loading = was; }
                // Called after Loading is restored, so the preview refreshes once per mouse move.
                Changed();
            };
            Preview.MouseUp += delegate(object o, MouseEventArgs e)
            {
                // Puts back the move cursor shown while hovering; a drag shows the hand cursor
                // instead.
                if (e.Button == MouseButtons.Left) { dragText = false; Preview.Cursor = Cursors.SizeAll; }
            };
        }

        /// <summary>
        /// Open it without a wall: the dark button at the top picks one in
        /// Revit, and the text slips back into the dialog by itself.
        /// </summary>
        public TextDialog(TextParameters init, double wallLengthM, double wallHeightM,
                          List<MaterialInfo> mats, string title, bool canPick)
            : this(init, wallLengthM, wallHeightM, mats, title)
        {
            // Without canPick, the dialog behaves like the base constructor, with hasWall still
            // true.
            if (!canPick) return;
            // A non-positive length means there is no wall yet. wallL already holds the 12 m
            // fallback for drawing, but hasWall false blocks live building and Go.
            hasWall = wallLengthM > 0;
            // The pick action stores Result first and then closes with Yes, so the caller can tell
            // a wall pick apart from OK or Cancel and still get the settings entered so far.
            SelectBar("Pick wall", "", delegate
            {
                OnAccept();
                DialogResult = DialogResult.Yes;
                Close();
            });
            UpdateWallStatus();
        }

        /// <summary>Called when the wall gets picked.</summary>
        public void SetWall(double wallLengthM, double wallHeightM)
        {
            // Sizes that are zero or negative are ignored, and hasWall keeps its current value.
            if (wallLengthM <= 0 || wallHeightM <= 0) return;
                wallL = wallLengthM; wallH = wallHeightM; hasWall = true;
                SetSubtitle("Text or your logo on the wall" +
                            "   ·   wall " + wallL.ToString("0.00") + " m × " + wallH.ToString("0.00") + " m");
                UpdateWallStatus();
                // Changed redraws the preview, because the scale depends on the new wall size.
                Changed();
        }

        private void UpdateWallStatus()
        {
            if (!hasWall)
            {
                SetSubtitle("Text or your logo on the wall");
                // While no wall is set, the bar shows the missing-wall message instead of a wall
                // count.
                SelectMissing(Loc.T("No wall yet: pick the wall for the text"));
                return;
            }
            SelectStatus("✓  1 × " + Loc.T("Walls") + "  ·  " + wallL.ToString("0.00") + " × " +
                         wallH.ToString("0.00") + " m", true);
        }

        /// <summary>
        /// Without a wall, live building is skipped; the preview is still drawn on the fallback
        /// wall size.
        /// </summary>
        protected override bool CanBuildLive() { return hasWall; }

        protected override bool OnGo()
        {
            // Go is refused while there is no wall; the message points the user to the pick bar.
            if (hasWall) return true;
            MessageBox.Show(this, "Pick the wall first (the dark button at the top).",
                            "Pelvatra");
            return false;
        }

        // ------------------------------------------------------------ languages
        // a real word in every one of these languages, the scripts the text
        // engine ships with, and the fonts that really cover each script
        private static readonly string[][] Languages = new string[][]
        {
            new string[] { "Auto (keep my font)", "", "" },
            new string[] { "English", "PELVATRA", "Cinzel|Montserrat|Segoe UI" },
            new string[] { "Arabic", "أركاديا", "Amiri|Reem Kufi|Aref Ruqaa|Cairo|Segoe UI" },
            new string[] { "Persian", "معماری", "Vazirmatn|Amiri|Segoe UI|Tahoma" },
            new string[] { "Urdu", "فن تعمیر", "Noto Nastaliq Urdu|Gulzar|Urdu Typesetting|Segoe UI" },
            new string[] { "Kurdish", "تەلارسازی", "Vazirmatn|Segoe UI|Tahoma" },
            new string[] { "Hebrew - עברית", "אדריכלות", "Frank Ruhl Libre|Heebo|David|Segoe UI|Arial" },
            new string[] { "French - Français", "ARCHITECTURE", "Cinzel|Cormorant Garamond|Segoe UI" },
            new string[] { "Spanish - Español", "ARQUITECTURA", "Cinzel|Montserrat|Segoe UI" },
            new string[] { "Portuguese - Português", "ARQUITETURA", "Cinzel|Montserrat|Segoe UI" },
            new string[] { "Italian - Italiano", "ARCHITETTURA", "Cinzel|Cormorant Garamond|Segoe UI" },
            new string[] { "German - Deutsch", "ARCHITEKTUR", "Montserrat|Segoe UI" },
            new string[] { "Turkish - Türkçe", "MİMARLIK", "Montserrat|Segoe UI" },
            new string[] { "Russian - Русский", "АРХИТЕКТУРА", "Montserrat|Segoe UI|Arial" },
            new string[] { "Ukrainian - Українська", "АРХІТЕКТУРА", "Montserrat|Segoe UI|Arial" },
            new string[] { "Greek - Ελληνικά", "ΑΡΧΙΤΕΚΤΟΝΙΚΗ", "Segoe UI|Arial|Times New Roman" },
            new string[] { "Chinese - 中文", "建筑", "Microsoft YaHei|SimHei|SimSun|Microsoft JhengHei" },
            new string[] { "Japanese - 日本語", "建築", "Yu Gothic|Yu Mincho|Meiryo|MS Gothic" },
            new string[] { "Korean - 한국어", "건축", "Malgun Gothic|Batang|Gulim" },
            new string[] { "Hindi - हिन्दी", "वास्तुकला", "Noto Sans Devanagari|Nirmala UI|Mangal" },
            new string[] { "Bengali - বাংলা", "স্থাপত্য", "Noto Sans Bengali|Nirmala UI|Vrinda" },
            new string[] { "Tamil - தமிழ்", "கட்டிடக்கலை", "Noto Sans Tamil|Nirmala UI|Latha" },
            new string[] { "Thai - ไทย", "สถาปัตยกรรม", "Noto Sans Thai|Leelawadee UI|Tahoma" },
            new string[] { "Vietnamese - Tiếng Việt", "KIẾN TRÚC", "Segoe UI|Arial|Times New Roman" },
            new string[] { "Indonesian / Malay", "ARSITEKTUR", "Montserrat|Segoe UI" },
            new string[] { "Armenian - Հայերեն", "ճարտարապետություն", "Noto Serif Armenian|Sylfaen|Segoe UI" },
            new string[] { "Georgian - ქართული", "არქიტექტურა", "Noto Sans Georgian|Sylfaen|Segoe UI" },
            new string[] { "Amharic - አማርኛ", "ሥነ ሕንፃ", "Noto Sans Ethiopic|Nyala|Ebrima" },
            new string[] { "Swahili", "USANIFU", "Montserrat|Segoe UI" }
        };

        /// <summary>
        /// Picking a language offers a real word in it and puts a font on the
        /// list that actually shapes that script. The word and the font are
        /// only filled in when they were still the default ones.
        /// </summary>
        private void ApplyLanguage()
        {
            // Math.Max guards against index -1 when nothing is selected.
            var lang = Languages[Math.Max(0, cLang.SelectedIndex)];
            // Row 0, Auto, has an empty word, so picking it changes neither the text nor the font.
            if (lang[1].Length == 0) return;
            // The text counts as a default word when it is empty, or equals the sample word of any
            // language, or "PELVATRA". Only then is it replaced, so text the user typed is kept.
            bool defaultWord = tText.Text.Trim().Length == 0;
            foreach (var l in Languages)
                if (l[1].Length > 0 && tText.Text.Trim() == l[1]) defaultWord = true;
            if (tText.Text.Trim() == "PELVATRA") defaultWord = true;

            bool was = Loading; Loading = true;
            if (defaultWord) tText.Text = lang[1];
            // The candidate fonts are tried in their listed order, and the first one present in
            // fontList is selected. If none is present, the current font stays.
            foreach (string want in lang[2].Split('|'))
            {
                int fi = fontList.IndexOf(want);
                if (fi >= 0) { cFont.SelectedIndex = fi; break; }
            }
            // Loading is restored before Changed, so the text and font change together as a single
            // refresh.
            Loading = was; Changed();
        }

        private TextParameters Read()
        {
            // Builds a new object on every call, and Draw calls it on every repaint. Language
            // holds the display name, which is what the constructor matches when loading.
            return new TextParameters
            {
                Text = tText.Text.Replace("\r\n", "\n"),
                Font = (string)cFont.SelectedItem,
                Bold = chkBold.Checked,
                Height = (double)nHt.Value,
                Depth = (double)nDepth.Value,
                PosX = (double)nX.Value,
                PosY = (double)nY.Value,
                Align = (TextAlign)cAlign.SelectedIndex,
                LineSpacing = (double)nLine.Value,
                LetterSpacing = (double)nTrack.Value,
                Mode = (TextMode)cMode.SelectedIndex,
                Offset = (double)nOff.Value,
                Material = MatName(cMat),
                OtherSide = cSide.SelectedIndex == 1,
                Mirror = chkMirror.Checked,
                Rotation = (double)nRot.Value,
                Language = (string)cLang.SelectedItem,
                Source = cSource.SelectedIndex == 1 ? "Logo" : "Text",
                LogoImage = logoImage, LogoName = logoName,
                LogoMode = Math.Max(0, cLogoMode.SelectedIndex),
                LogoThreshold = (double)nThr.Value,
                LogoDetail = (double)nDetail.Value
            };
        }

        protected override void OnChanged()
        {
            // Gap from wall and material apply only to raised letters, index 0. Engraved and
            // cut-through modes hide the gap and disable the material.
            bool raised = cMode.SelectedIndex == 0;
            Vis(nOff, raised);
            cMat.Enabled = raised;
            bool logo = cSource.SelectedIndex == 1;
            foreach (Control c in new Control[] { cLang, tText, cFont, chkBold, nLine, nTrack })
                Vis(c, !logo);
            if (sText != null) sText.Visible = !logo;
            Vis(bLoad, logo); Vis(logoLbl, logo);
            Vis(cLogoMode, logo);
            // The threshold is used only when the logo is the dark or the light parts; Auto hides
            // it.
            Vis(nThr, logo && cLogoMode.SelectedIndex != 0);
            Vis(nDetail, logo);
            logoLbl.Text = logoImage.Length == 0 ? Loc.T("No image yet: load your logo (a PNG with a transparent background works best)")
                                                 : "✓  " + logoName;
            // The height field keeps its control but gets a new label when switching between logo
            // and text.
            if (Labels.ContainsKey(nHt))
                Labels[nHt].Text = Loc.T(logo ? "Logo height (m)" : "Letter height (m)");
        }

        /// <summary>
        /// OnAccept stores a snapshot of the controls as they are when it runs.
        /// </summary>
        protected override void OnAccept() { Result = Read(); }

        // ------------------------------------------------------------ logo
        // (the logo button, the picture name and the drag bookkeeping)
        private string logoImage = "";
        /// <summary>
        /// logoImage holds the result of LogoTrace.Encode, and an empty string means no logo has
        /// been loaded. logoName is only the file name shown to the user.
        /// </summary>
        private string logoName = "";
        private bool dragText;
        private Point dragLast;
        private double dragRemX, dragRemY;
        /// <summary>
        /// Pixels per metre from the last Draw; the drag handler uses it to turn mouse movement
        /// into wall units.
        /// </summary>
        private float lastSc;

        private void LoadLogo()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = Loc.T("Choose the logo image");
                d.Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                // Cancelling the file dialog keeps the logo that was already loaded.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Encode runs before logoName is set, so if Encode throws, both fields keep
                    // their old values.
                    logoImage = LogoTrace.Encode(d.FileName);
                    logoName = Path.GetFileName(d.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Loc.T("This image could not be read.") + "\n" + ex.Message, "Pelvatra");
                    return;
                }
                // Loading an image switches the source to the logo; Changed then updates which
                // controls are visible and the preview.
                cSource.SelectedIndex = 1;       // logo, not text
                Changed();
            }
        }

        protected override void Draw(Graphics g, int w, int h)
        {
            var p = Read();

            // ---------- the wall, with the text on it in its material --------
            float pad = 34f;
            // The scale fits the wall inside a 34 px margin on the tighter axis. For example,
            // 600×400 px with a 12×6 m wall gives min(532/12, 332/6) = min(44.3, 55.3) = 44.3
            // px/m.
            float sc = lastSc = (float)Math.Min((w - 2 * pad) / wallL, (h - 2 * pad) / wallH);
            float ox = (float)((w - wallL * sc) / 2.0);
            // oy is the pixel row of the wall base, because wall Y values grow upward while screen
            // Y grows downward.
            float oy = (float)((h + wallH * sc) / 2.0);
            using (var wallB = new SolidBrush(Color.FromArgb(62, 61, 58)))
                g.FillRectangle(wallB, ox, oy - (float)(wallH * sc), (float)(wallL * sc), (float)(wallH * sc));

            double tw, th;
            var glyphs = TextModel.OnWall(p, wallL, out tw, out th);
            // Raised letters are drawn in the material colour, with Cream as the fallback.
            // Engraved and cut letters are near-black voids with a gold outline.
            Color fill = p.Mode == TextMode.Raised ? MatColor(cMat, Cream) : Color.FromArgb(12, 12, 12);
            using (var fbrush = new SolidBrush(fill))
            using (var fpen = new Pen(Color.FromArgb(160, Gold), 1f))
            {
                foreach (var gl in glyphs)
                {
                    // With the alternate fill mode, the hole polygons added to the same path are
                    // left unfilled inside the outer outline.
                    using (var gp = new GraphicsPath(FillMode.Alternate))
                    {
                        gp.AddPolygon(Pts(gl.Outer, ox, oy, sc));
                        foreach (var hole in gl.Holes) gp.AddPolygon(Pts(hole, ox, oy, sc));
                        g.FillPath(fbrush, gp);
                        if (p.Mode != TextMode.Raised) g.DrawPath(fpen, gp);
                    }
                }
            }

            // ---------- the real section through the middle of the text ----
            if (glyphs.Count > 0)
            {
                var sec = new SectionInset();
                sec.Title = Loc.T("SECTION (plan) through the text");
                sec.Along = wallL; sec.HostThickness = 0.300; sec.Accent = Gold;

                // cy is the mean Y of all outer vertices, in metres up the wall, and is the height
                // where the plan section is cut. With no vertices it falls back to mid-height.
                double cy = 0; int cyn = 0;
                foreach (var gl in glyphs)
                    foreach (var q in gl.Outer) { cy += q.Y; cyn++; }
                cy = cyn > 0 ? cy / cyn : wallH / 2.0;

                // where the inked band begins and ends along the wall
                double sx0 = double.MaxValue, sx1 = double.MinValue;
                foreach (var gl in glyphs)
                {
                    var xs = new List<double>();
                    for (int i = 0; i < gl.Outer.Count; i++)
                    {
                        var a = gl.Outer[i]; var b = gl.Outer[(i + 1) % gl.Outer.Count];
                        // The half-open test counts a vertex lying exactly on cy only once, and
                        // horizontal edges never pass it, so the division never has b.Y equal to
                        // a.Y.
                        if ((a.Y <= cy && b.Y > cy) || (b.Y <= cy && a.Y > cy))
                            xs.Add(a.X + (b.X - a.X) * (cy - a.Y) / (b.Y - a.Y));
                    }
                    xs.Sort();
                    // The sorted crossings are paired even-odd: the first and second crossing
                    // bound one inked span, the third and fourth the next, and so on.
                    for (int i = 0; i + 1 < xs.Count; i += 2)
                    {
                        sx0 = Math.Min(sx0, xs[i]); sx1 = Math.Max(sx1, xs[i + 1]);
                        if (p.Mode == TextMode.Raised)
                        {
                            // Raised spans stand in front of the wall, from Offset to Offset +
                            // Depth.
                            sec.Items.Add(new SectionInset.Item { A0 = xs[i], A1 = xs[i + 1], D0 = p.Offset, D1 = p.Offset + p.Depth, Color = fill });
                        }
                        else
                        {
                            // Cut-through voids span the whole 0.300 m host drawn in the inset;
                            // engraved voids go only Depth into the wall.
                            double d0 = p.Mode == TextMode.CutThrough ? -0.300 : -p.Depth;
                            sec.Items.Add(new SectionInset.Item { A0 = xs[i], A1 = xs[i + 1], D0 = d0, D1 = 0, Void = true });
                        }
                    }
                }
                // sx0 < sx1 only if at least one span was found, so Centre is set only when there
                // is an inked band.
                if (sx0 < sx1) sec.Centre = (sx0 + sx1) / 2.0;
                // The view is 1.3 times the band width, clamped to 1.5–6 m. A 4 m band gives 5.2
                // m, and a 0.5 m band gives 1.5 m.
                sec.Window = Math.Max(1.5, Math.Min(6.0, (sx1 - sx0) * 1.3));
                sec.Readings.Add(p.Mode == TextMode.Raised ? Loc.T("raised") + " " + SectionInset.Mm(p.Depth) + "  ·  " + Loc.T("offset") + " " + SectionInset.Mm(p.Offset)
                                                           : (p.Mode == TextMode.Engraved ? Loc.T("engraved") + " " + SectionInset.Mm(p.Depth) : Loc.T("cut through the wall")));
                sec.Draw(g, w, h);
            }
            // tw and th come from TextModel.OnWall and give the size of the whole text block in
            // metres.
            Info.Text = glyphs.Count + " outlines   ·   text block " + tw.ToString("0.00") + " m × " + th.ToString("0.00") + " m";
        }

        /// <summary>
        /// Turns points in metres into preview pixels: X is scaled from the left edge ox, and Y is
        /// scaled and subtracted from the base row oy so that up the wall is up on screen.
        /// </summary>
        private static PointF[] Pts(List<Pt2> pts, float ox, float oy, float sc)
        {
            var a = new PointF[pts.Count];
            for (int i = 0; i < pts.Count; i++)
                a[i] = new PointF(ox + (float)(pts[i].X * sc), oy - (float)(pts[i].Y * sc));
            return a;
        }
    }
}
