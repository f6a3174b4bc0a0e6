/*
 * A WinForms dialog that turns morphology parameters, a view angle and a material colour into an
 * animated clip. The left column collects options, and any change rebuilds a MorphologyVideo and
 * redraws one preview frame at the scrubber position. Settings() is the only place the controls
 * are read, so the preview and the export see the same values. Export asks for a path, renders
 * frames through VideoExporter and sends each one to Mp4Writer, or to numbered PNG files when the
 * writer cannot open. The busy and cancel fields are shared between the export loop and the button
 * and closing handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Builds the MP4 from the steps the user has drawn: every step animates into the next,
    /// and the finished object can carry its material with shadows and the site's trees.
    /// Everything typed is taken from the dialog.
    /// </summary>
    public class MorphologyVideoDialog : Form
    {
        static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
            Muted = Color.FromArgb(122, 118, 108), Gold = Color.FromArgb(184, 151, 95), LineC = Color.FromArgb(226, 223, 214);

        /// <summary>
        /// Each pair is width then height in pixels; Settings picks the pair at the selected combo
        /// index.
        /// </summary>
        static readonly int[][] Sizes = {
            new[] { 1920, 1080 }, new[] { 1280, 720 }, new[] { 3840, 2160 },
            new[] { 1080, 1080 }, new[] { 1080, 1350 }, new[] { 1080, 1920 } };

        // Keep this list in the same order as Sizes.
        static readonly string[] SizeNames = {
            "Full HD 1920 × 1080", "HD 1280 × 720", "4K 3840 × 2160",
            "Square 1080 × 1080 (Instagram)", "Portrait 1080 × 1350 (Instagram)",
            "Vertical 1080 × 1920 (Reels / Stories)" };

        /// <summary>
        /// These three values come from the caller once and go unchanged into every settings object
        /// and every video this dialog builds.
        /// </summary>
        readonly MorphologyParameters p;
        readonly double angle;
        readonly Color material;
        PictureBox view;
        TrackBar scrub;
        Label time;
        Label status;
        ComboBox cRes, cStyle, cTitlePlace, cDashes, cDashPlace, cMode;
        NumericUpDown nStep, nOrbit;
        CheckBox kSite, kArrows, kTitles, kReveal;
        TextBox tProject, tSub;
        ProgressBar bar;
        PillButton go, close;
        /// <summary>
        /// Holds the last preview built by Rebuild, or null when building failed, which makes
        /// ShowFrame and the play timer do nothing; Export builds its own instance.
        /// </summary>
        MorphologyVideo video;
        /// <summary>
        /// busy is true only while Export runs; while it is set, the export, close and closing
        /// handlers only raise cancel, which the export loop reads.
        /// </summary>
        bool busy, cancel;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread and may set scrub directly; 40 ms gives
        /// 25 ticks per second.
        /// </summary>
        readonly Timer play = new Timer { Interval = 40 };

        // If the MP4 encoder is missing, the frames are saved as PNG next to the chosen file.
        public MorphologyVideoDialog(MorphologyParameters p, double angle, Color material)
        {
            Shown += delegate { Loc.Apply(this); };
            this.p = p; this.angle = angle; this.material = material;
            Text = "Pelvatra - morphology video";
            BackColor = Bg; Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen; ShowIcon = false;
            UiFit.Apply(this, HiDpi.P(1060f), HiDpi.P(640f)); HiDpi.FitOnLoad(this);

            var side = new Panel { Dock = DockStyle.Left, Width = 318, BackColor = Color.FromArgb(243, 241, 235),
                Padding = new Padding(16, 14, 12, 12) };
            var sideScroll = new StablePanel { Dock = DockStyle.Fill, BackColor = side.BackColor };
            // GrowOnly means the flow panel never shrinks after controls are added; sideScroll
            // holds it and re-aligns it on resize.
            var form = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly, BackColor = side.BackColor, Location = new Point(0, 0),
                Margin = new Padding(0) };
            sideScroll.Controls.Add(form);
            sideScroll.Resize += delegate { form.Left = sideScroll.LeftGutter; };
            side.Controls.Add(sideScroll);
            var wheel = new WheelFilter(this);
            // The filter is added on Shown and removed on FormClosed, so it lives only as long as
            // the visible form; failures in either step are ignored.
            Shown += delegate { try { Application.AddMessageFilter(wheel); } catch { } };
            FormClosed += delegate { try { Application.RemoveMessageFilter(wheel); } catch { } };

            // head and caption both append to the flow panel, so the call order below is the
            // on-screen order of the left column.
            Func<string, Label> head = t =>
            {
                var l = new Label { Text = t.ToUpperInvariant(), ForeColor = Gold, Font = new Font("Segoe UI Semibold", 8f),
                    AutoSize = true, Margin = new Padding(0, 10, 0, 4) };
                form.Controls.Add(l); return l;
            };
            Func<string, Label> caption = t =>
            {
                var l = new Label { Text = t, ForeColor = Ink, AutoSize = true, Margin = new Padding(0, 6, 0, 2) };
                form.Controls.Add(l); return l;
            };

            head("Film");
            caption("Animation");
            cMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FlatStyle = FlatStyle.Flat };
            // Index 0 is step by step and 1 is assembly; Settings passes the index as Mode.
            cMode.Items.AddRange(new object[] { "Step by step - each step morphs",
                "Assembly - the block splits, flies apart and assembles into the final form" });
            cMode.SelectedIndex = 0;
            form.Controls.Add(cMode);

            caption("Size");
            cRes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FlatStyle = FlatStyle.Flat };
            cRes.Items.AddRange(SizeNames);
            cRes.SelectedIndex = 0; form.Controls.Add(cRes);

            caption("Look");
            cStyle = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FlatStyle = FlatStyle.Flat };
            cStyle.Items.AddRange(new object[] { "Diagram - black masses on a white site", "White model on a light site", "Pelvatra dark" });
            cStyle.SelectedIndex = 0; form.Controls.Add(cStyle);

            caption("Seconds per step");
            // Seconds per step run from 1 to 10 in 0.2 steps, starting at 2.6, and go into
            // StepSeconds.
            nStep = new NumericUpDown { Minimum = 1, Maximum = 10, DecimalPlaces = 1, Increment = 0.2m, Value = 2.6m, Width = 100 };
            form.Controls.Add(nStep);

            caption("Camera turns during the film (°)");
            // Whole degrees from -180 to 180, since DecimalPlaces is left at zero.
            nOrbit = new NumericUpDown { Minimum = -180, Maximum = 180, Increment = 5, Value = 0, Width = 100 };
            form.Controls.Add(nOrbit);

            head("Show");
            kSite = new CheckBox { Text = "Site plan with streets and blocks", Checked = true, AutoSize = true };
            kArrows = new CheckBox { Text = "The arrows you drew", Checked = true, AutoSize = true };
            kTitles = new CheckBox { Text = "Step numbers and names", Checked = true, AutoSize = true };
            // This one checkbox drives both Reveal and Trees in Settings.
            kReveal = new CheckBox { Text = "Final material with shadows and trees", Checked = true, AutoSize = true };
            form.Controls.Add(kSite); form.Controls.Add(kArrows); form.Controls.Add(kTitles); form.Controls.Add(kReveal);

            head("Text");
            caption("Line under the step name");
            // The subtitle is passed as typed, while the project name is trimmed, so a name of
            // only spaces becomes empty.
            tSub = new TextBox { Text = "CONCEPT MORPHOLOGY", Width = 260, BorderStyle = BorderStyle.FixedSingle };
            form.Controls.Add(tSub);

            caption("Project name (free corner, optional)");
            tProject = new TextBox { Width = 260, BorderStyle = BorderStyle.FixedSingle };
            form.Controls.Add(tProject);

            caption("Step name goes");
            cTitlePlace = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FlatStyle = FlatStyle.Flat };
            cTitlePlace.Items.AddRange(new object[] { "Top left", "Top right", "Bottom left", "Bottom right" });
            cTitlePlace.SelectedIndex = 0; form.Controls.Add(cTitlePlace);

            caption("Step bar (one mark per step)");
            cDashes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FlatStyle = FlatStyle.Flat };
            cDashes.Items.AddRange(new object[] { "Dashes  — — —", "Dots  • • •", "Numbers  1 2 3", "Hidden" });
            cDashes.SelectedIndex = 0; form.Controls.Add(cDashes);

            caption("Step bar goes");
            cDashPlace = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FlatStyle = FlatStyle.Flat };
            cDashPlace.Items.AddRange(new object[] { "Above the step name", "Under the step name", "Bottom centre", "Top centre" });
            cDashPlace.SelectedIndex = 0; form.Controls.Add(cDashPlace);

            var note = new Label { Text = "Font, size and capitals follow \"Step names, marks and lines\" in the morphology window.",
                ForeColor = Muted, AutoSize = false, Width = 260, Height = 34, Margin = new Padding(0, 6, 0, 2) };
            form.Controls.Add(note);

            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 14), BackColor = Bg };
            var heading = new Label { Text = "Morphology video", Font = new Font("Georgia", 18f), ForeColor = Ink, AutoSize = true, Dock = DockStyle.Top };
            var sub = new Label { Text = "Every step animated, ready for presentations and social media · MP4", ForeColor = Muted,
                AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(2, 2, 0, 8) };
            view = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 18, 17), SizeMode = PictureBoxSizeMode.Zoom };

            // Scrubber and play button, so the clip can be checked before the long export.
            var strip = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Bg };
            // The value is a position in thousandths of the clip: with a 13 s clip, 600 means 13 ×
            // 600 / 1000 = 7.8 s.
            scrub = new TrackBar { Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, Width = 520, Location = new Point(44, 8) };
            var playBtn = new Button { Text = "▶", Width = 36, Height = 30, Location = new Point(0, 8), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            playBtn.FlatAppearance.BorderColor = LineC;
            time = new Label { AutoSize = true, ForeColor = Muted, Location = new Point(574, 14) };
            strip.Controls.Add(playBtn); strip.Controls.Add(scrub); strip.Controls.Add(time);
            // The scrubber takes the strip width less 160 scaled pixels, never below 200, and the
            // clock sits 8 pixels to its right.
            strip.Resize += delegate { scrub.Width = Math.Max(HiDpi.P(200f), strip.Width - HiDpi.P(160f)); time.Left = scrub.Right + HiDpi.P(8f); };

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Bg };
            status = new Label { AutoSize = false, ForeColor = Muted, Location = new Point(0, 8), Size = new Size(420, 20) };
            bar = new ProgressBar { Location = new Point(0, 32), Size = new Size(420, 10), Visible = false };
            go = new PillButton { Text = "Export MP4", Size = new Size(160, 42), Fill = Ink, TextColor = Color.FromArgb(244, 239, 230) };
            close = new PillButton { Text = "Close", Size = new Size(100, 42), Fill = Bg, TextColor = Ink, Border = LineC };
            foot.Controls.Add(status); foot.Controls.Add(bar); foot.Controls.Add(go); foot.Controls.Add(close);
            // Close Export sits on the right edge and Close to its left with a 10-pixel gap;
            // status and progress bar stretch to 20 pixels short of Close, never below 160.
            foot.Resize += delegate
            {
                go.Location = new Point(foot.Width - go.Width, HiDpi.P(10f));
                close.Location = new Point(go.Left - close.Width - HiDpi.P(10f), HiDpi.P(10f));
                status.Width = bar.Width = Math.Max(HiDpi.P(160f), close.Left - HiDpi.P(20f));
            };

            // WinForms docks the last-added control first, so heading ends up above sub, foot at
            // the very bottom with strip above it, and view fills what remains.
            right.Controls.Add(view); right.Controls.Add(strip); right.Controls.Add(foot);
            right.Controls.Add(sub); right.Controls.Add(heading);
            // side is added after right so it takes the left edge before right fills the rest of
            // the form.
            Controls.Add(right); Controls.Add(side);

            // Every option change rebuilds the whole preview video, including each keystroke in
            // the two text boxes.
            EventHandler changed = (a, b) => Rebuild();
            // Arrows are offered only in step-by-step mode; the checkbox value is still read by
            // Settings either way.
            cMode.SelectedIndexChanged += (a, b) => { kArrows.Enabled = cMode.SelectedIndex == 0; Rebuild(); };
            cRes.SelectedIndexChanged += changed; cStyle.SelectedIndexChanged += changed; nStep.ValueChanged += changed;
            nOrbit.ValueChanged += changed; kSite.CheckedChanged += changed; kArrows.CheckedChanged += changed;
            kTitles.CheckedChanged += changed; kReveal.CheckedChanged += changed;
            tSub.TextChanged += changed; tProject.TextChanged += changed; cTitlePlace.SelectedIndexChanged += changed;
            cDashes.SelectedIndexChanged += changed; cDashPlace.SelectedIndexChanged += changed;
            // The play timer and the Shown handler set scrub.Value, and the redraw happens here
            // through this event.
            scrub.ValueChanged += delegate { ShowFrame(); };
            playBtn.Click += delegate
            {
                play.Enabled = !play.Enabled; playBtn.Text = play.Enabled ? "❚❚" : "▶";
            };
            play.Tick += delegate
            {
                // Ticks are skipped during an export or when no preview exists.
                if (busy || video == null) return;
                // 40 ms ticks; step so a whole pass takes the clip length.
                int step = Math.Max(1, (int)(40.0 / Math.Max(1.0, video.Duration)));
                int v = scrub.Value + step;
                // Past 1000 the position wraps to 0, so playback loops.
                scrub.Value = v > scrub.Maximum ? 0 : v;
            };
            // During export this button reads Stop and only requests cancellation; when idle it
            // starts Export.
            go.Click += delegate { if (busy) { cancel = true; return; } Export(); };
            close.Click += delegate { if (busy) { cancel = true; return; } Close(); };
            // Closing is refused while exporting because the export loop still uses this form's
            // controls; the user must close again once it stops.
            FormClosing += (o, e) => { if (busy) { cancel = true; e.Cancel = true; } };
            // Stops the timer and frees the preview bitmap that the PictureBox still holds.
            FormClosed += delegate { play.Stop(); play.Dispose(); if (view.Image != null) view.Image.Dispose(); };
            // Rebuild draws the frame at position 0, then setting 600 triggers a second draw 60 %
            // into the clip.
            Shown += delegate { Rebuild(); scrub.Value = 600; };
        }

        MorphVideoSettings Settings()
        {
            // Math.Max turns a missing selection (-1) into the first entry here and for the other
            // combo indices below.
            int[] sz = Sizes[Math.Max(0, cRes.SelectedIndex)];
            return new MorphVideoSettings
            {
                Width = sz[0], Height = sz[1],
                StepSeconds = (double)nStep.Value, Style = cStyle.SelectedIndex, Angle = angle,
                Orbit = (double)nOrbit.Value, Site = kSite.Checked, Arrows = kArrows.Checked,
                Titles = kTitles.Checked, Reveal = kReveal.Checked, Trees = kReveal.Checked,
                Subtitle = tSub.Text, Project = tProject.Text.Trim(), Material = material, Mode = Math.Max(0, cMode.SelectedIndex),
                TitlePlace = Math.Max(0, cTitlePlace.SelectedIndex), Dashes = Math.Max(0, cDashes.SelectedIndex), DashPlace = Math.Max(0, cDashPlace.SelectedIndex)
            };
        }

        /// <summary>
        /// Status shows the step count and length on success or the error message on failure; after
        /// a failure ShowFrame returns at once and the last image stays.
        /// </summary>
        void Rebuild()
        {
            try
            {
                var s = Settings();
                video = new MorphologyVideo(p, s);
                status.Text = video.Steps + " steps · " + video.Duration.ToString("0.0") + " s";
            }
            catch (Exception ex) { status.Text = "Preview not available: " + ex.Message; video = null; }
            ShowFrame();
        }

        // Frames are shown at their own aspect ratio, and the clock shows the position along the clip.
        void ShowFrame()
        {
            if (video == null) return;
            // Width is capped at 960 with the aspect kept: 3840 × 2160 gives k = 0.25 and a 960 ×
            // 540 frame, 1080 × 1920 gives about 960 × 1706; sizes never go below 160 × 90.
            var s = Settings(); double k = Math.Min(1.0, 960.0 / s.Width);
            int w = Math.Max(160, (int)(s.Width * k)), h = Math.Max(90, (int)(s.Height * k));
            double t = video.Duration * scrub.Value / 1000.0;
            Bitmap bmp;
            // If a frame cannot be drawn, the previous image and clock stay as they were.
            try { bmp = video.Frame(w, h, t); } catch { return; }
            // The new bitmap is set before the old one is disposed, so the PictureBox never holds
            // a disposed image.
            var old = view.Image; view.Image = bmp; if (old != null) old.Dispose();
            time.Text = t.ToString("0.0") + " / " + video.Duration.ToString("0.0") + " s";
        }

        void Export()
        {
            var s = Settings();
            // Suggests a Pelvatra folder under Videos, falling back to Documents if it cannot be
            // created.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Pelvatra");
            try { System.IO.Directory.CreateDirectory(dir); } catch { dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }

            string path;
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "MP4 video (*.mp4)|*.mp4";
                sfd.InitialDirectory = dir;
                // The name carries the time only to the minute, so two exports in the same minute
                // propose the same name.
                sfd.FileName = "Morphology " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".mp4";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                path = sfd.FileName;
            }

            // The export builds a fresh video from current settings; the frame count is the
            // duration times Fps rounded up, e.g. 13.1 s at 25 fps gives ceil(327.5) = 328.
            var vid = new MorphologyVideo(p, s);
            int frames = (int)Math.Ceiling(vid.Duration * s.Fps);
            // Setting busy before the loop makes the buttons and closing handler switch to cancel
            // requests.
            busy = true; cancel = false; play.Stop(); go.Text = "Stop";
            // Maximum is kept at least 1 so an empty clip still gives a valid range.
            bar.Visible = true; bar.Maximum = Math.Max(1, frames); bar.Value = 0;

            Mp4Writer mp4 = null; string pngDir = null;
            VideoExporter ex = null;
            try
            {
                // On failure mp4 stays null, which is what the frame callback checks to choose PNG
                // output, and why is kept for the final status.
                if (!Mp4Writer.TryOpen(path, s.Width, s.Height, s.Fps, out mp4, out string why))
                {
                    // MP4 is the requested format, but if the encoder is missing the user keeps the
                    // material as PNG frames instead of losing the run.
                    pngDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path),
                        System.IO.Path.GetFileNameWithoutExtension(path) + " frames");
                    System.IO.Directory.CreateDirectory(pngDir);
                }

                var t0 = DateTime.UtcNow;
                ex = new VideoExporter(p, s);
                // Run gets the frame count, a predicate that reads the cancel field, a sink for
                // each frame and a progress callback; PNG names are padded to five digits, e.g.
                // frame_00042.png, so they sort in frame order.
                ex.Run(frames, c => cancel,
                    (bmp, i) => { if (mp4 != null) mp4.AddFrame(bmp); else bmp.Save(System.IO.Path.Combine(pngDir, "frame_" + i.ToString("00000") + ".png"), System.Drawing.Imaging.ImageFormat.Png); },
                    (i, bmp) =>
                    {
                        // Clamped so a count beyond the precomputed frame total cannot push the
                        // bar past its range.
                        bar.Value = Math.Min(bar.Maximum, i);
                        double el = (DateTime.UtcNow - t0).TotalSeconds;
                        // Remaining time is average time per frame times frames left: 20 s for 100
                        // of 400 frames gives 0.2 × 300 = 60 s; it is shown only after 30 frames.
                        double left = i > 0 ? el / i * (frames - i) : 0;
                        status.Text = "Making the video... " + (100 * i / Math.Max(1, frames)) + " %   ("
                            + i + " / " + frames + " frames" + (i > 30 ? ", about " + Math.Ceiling(left) + " s left" : "") + ")";
                        // A clone is shown so the PictureBox owns its own copy, apart from
                        // whatever the exporter does with bmp.
                        if (bmp != null) { var o = view.Image; view.Image = (Bitmap)bmp.Clone(); if (o != null) o.Dispose(); }
                        // The export runs on the UI thread, so this is what lets the window
                        // repaint and lets Stop or Close run their handlers and set cancel.
                        Application.DoEvents();
                    });

                // Closed and set to null so the finally block does not dispose it again.
                if (mp4 != null) { mp4.Close(); mp4 = null; }
                // On cancel a partial MP4 is deleted, while PNG frames already written are kept; a
                // failed delete is ignored.
                if (cancel) { try { if (pngDir == null) System.IO.File.Delete(path); } catch { } status.Text = "Stopped."; }
                else
                {
                    double el = (DateTime.UtcNow - t0).TotalSeconds;
                    status.Text = pngDir == null
                        ? "Saved in " + el.ToString("0") + " s: " + path
                        : "MP4 is not available on this Windows (" + why + "). The frames were saved as PNG in: " + pngDir;
                    // Points the user at the video file, or at the frames folder when PNG output
                    // was used.
                    ExportDoneDialog.Show(this, pngDir ?? path, pngDir == null ? "Video" : "Frames");
                }
            }
            catch (Exception e) { status.Text = "The video could not be made: " + e.Message; }
            finally { if (ex != null) ex.Dispose(); if (mp4 != null) mp4.Dispose(); busy = false; go.Text = "Export MP4"; bar.Visible = false; }
        }
    }
}
