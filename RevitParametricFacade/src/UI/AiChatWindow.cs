/*
 * Runs the AI chat window. It builds the header, feed and input controls in code. It sends each
 * prompt, with an optional image or PDF, to a shared AiSession on a background thread, and shows
 * the session's text, step progress and confirmations in a scrolling feed. The session, busy flag,
 * plan-first mode, chat title and a history of item factories are static, so closing and reopening
 * the window keeps the conversation and any running request. The worker queues its finish back
 * through Ui, and the finish field, changed atomically by the worker and by FormClosed, decides
 * whether that finish runs or the worker clears busy itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// The Pelvatra AI conversation window: a chat feed with collapsible step
    /// panels, image or PDF attachment, a stop button and a clear AI-credits
    /// display. Talks to Pelvatra Cloud.
    /// </summary>
    public class AiChatWindow : Form
    {
        /// <summary>
        /// Set by Open and cleared on FormClosed; the worker thread reads it to reset whichever
        /// window is open when a request ends after its own window closed.
        /// </summary>
        public static AiChatWindow Instance;
        /// <summary>
        /// Shared by every window instance; replaced only by the new-chat button, and only while no
        /// request is running.
        /// </summary>
        static AiSession session = new AiSession();
        /// <summary>
        /// Static so the Auto or Plan first choice survives closing the window; Send reads it to
        /// append the planning instruction.
        /// </summary>
        static bool planFirst;

        readonly Panel scroll, content;
        readonly TextBox input;
        readonly Label placeholder, hint, title, conn;
        readonly ChipButton send, mode, attachBtn;
        readonly FlowLayoutPanel thumbs;
        readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 60 };
        readonly List<FeedItem> items = new List<FeedItem>();
        /// <summary>
        /// Factories rather than controls, so a reopened window can rebuild the feed with fresh
        /// controls; the constructor replays them with remember false so they are not recorded
        /// twice. Error lines, notices, the welcome card and work panels are added without a
        /// factory and are not replayed.
        /// </summary>
        readonly static List<Func<FeedItem>> history = new List<Func<FeedItem>>();
        static string chatTitle = "New chat";

        /// <summary>
        /// JPEG bytes of the attached image as re-encoded by Jpeg, with attachedThumb as its
        /// preview. Attach clears all four fields first, so an image and a PDF are never held
        /// together.
        /// </summary>
        byte[] attached;
        Image attachedThumb;
        byte[] attachedPdf;
        string attachedPdfName;
        /// <summary>
        /// Static, so a window reopened while a request runs cannot start another on the shared
        /// session.
        /// </summary>
        static bool busy;
        /// <summary>1 while a request's finish is queued to this window and has not run; 2 once the window is closed.</summary>
        int finish;
        /// <summary>
        /// The progress panel of the latest request; Step events and the animation timer touch it
        /// only while it is set.
        /// </summary>
        WorkItem work;

        /// <summary>
        /// Each tip is shown on the welcome card; text after two spaces and an opening bracket is
        /// explanation that ShowWelcome strips before filling the input.
        /// </summary>
        static readonly string[] Tips = new[] {
            "Build this  (attach a picture of a building - it is modelled layer by layer: podium, towers, facade, structure, roofs, landscape)",
            "A 120 m tower on a 3-storey podium, rounded corners, white vertical fins every 1.2 m, a green roof terrace",
            "Two twisting towers of 30 storeys linked by a sky bridge at level 20",
            "Draw a 15 × 12 m villa ground floor with 3 bedrooms",
            "Plan a 120 m² apartment with two bedrooms and a living room",
            "Make the four elevations and put them on a sheet",
            "Put a parametric facade on the selected walls" };

        public AiChatWindow()
        {
            Shown += (a, b) => Loc.Apply(this);
            Text = "Pelvatra AI";
            BackColor = Ch.Bg; ForeColor = Ch.Text; Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.Manual; ShowIcon = false; KeyPreview = true;
            UiFit.Apply(this, HiDpi.P(470), HiDpi.P(780));

            // top-right of the working area if not placed
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Placed only when nothing earlier set a location: 24 in from the right of the primary
            // screen's working area and 60 down, clamped to zero when the window is wider than the
            // screen.
            if (Left == 0 && Top == 0) Location = new Point(Math.Max(0, wa.Right - Width - 24), Math.Max(0, wa.Top + 60));

            // header with the conversation title and a new-chat button
            var top = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Ch.Bg };
            title = new Label
            {
                Text = chatTitle, Font = new Font("Segoe UI Semibold", 10.0f), ForeColor = Ch.Text,
                AutoSize = false, AutoEllipsis = true,
                Location = new Point(16, 14), Size = new Size(220, 22), UseMnemonic = false
            };
            var fresh = new ChipButton
            {
                Text = "+", Size = new Size(28, 26), Location = new Point(240, 11),
                Font = new Font("Segoe UI", 11f), Fill = Ch.Bg, Border = Color.Empty
            };
            conn = new Label
            {
                Text = "●  Connected", ForeColor = Ch.Green, Font = new Font("Segoe UI Semibold", 8f),
                AutoSize = true, BackColor = Ch.Bg, UseMnemonic = false
            };
            top.Controls.AddRange(new Control[] { title, fresh, conn });
            // Lays the header out from the right: the status label hugs the right edge, the
            // new-chat button sits left of it but never left of P(120), and the title takes what
            // remains, at least P(60).
            top.Resize += (a, b) =>
            {
                conn.Location = new Point(top.Width - conn.PreferredWidth - HiDpi.P(16), HiDpi.P(16));
                fresh.Left = Math.Max(HiDpi.P(120), conn.Left - fresh.Width - HiDpi.P(10));
                title.Width = Math.Max(HiDpi.P(60), fresh.Left - title.Left - HiDpi.P(6));
            };
            fresh.Click += (a, b) =>
            {
                // Ignored while a request runs, because the worker thread is still using the
                // current session.
                if (busy) return;
                // A new session carries no handlers, so HookSession must run before it is used;
                // clearing history keeps a reopened window from replaying the old chat.
                session = new AiSession();
                HookSession();
                history.Clear();
                chatTitle = "New chat"; title.Text = chatTitle;
                ClearFeed();
                ShowWelcome();
            };
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ch.Line };

            // input area at the bottom
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 178, BackColor = Ch.Bg, Padding = new Padding(12, 6, 12, 8) };
            var box = new RoundBox { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10) };
            mode = new ChipButton { Text = "Working in Auto  ▾", Size = new Size(132, 24), Location = new Point(12, 10), Fill = Ch.Card2 };
            thumbs = new FlowLayoutPanel { Location = new Point(152, 8), Size = new Size(240, 30), BackColor = Ch.Card, WrapContents = false };
            input = new TextBox
            {
                Multiline = true, BorderStyle = BorderStyle.None,
                BackColor = Ch.Card, ForeColor = Ch.Text,
                Font = new Font("Segoe UI", 10.5f),
                Location = new Point(14, 44), Size = new Size(390, 58),
                AcceptsReturn = false, ScrollBars = ScrollBars.None
            };
            placeholder = new Label
            {
                Text = "Describe what to build, or attach a reference image and say \"Build this\"",
                ForeColor = Ch.Dim, BackColor = Ch.Card,
                AutoSize = false, Location = new Point(16, 45), Size = new Size(380, 40),
                Font = new Font("Segoe UI", 10f), UseMnemonic = false
            };
            attachBtn = new ChipButton
            {
                Text = "＋  Image / PDF", Size = new Size(112, 28), Location = new Point(12, 112), Fill = Ch.Card2
            };
            hint = new Label
            {
                Text = "Enter to send  ·  Esc to stop", ForeColor = Ch.Dim,
                BackColor = Ch.Card, AutoSize = false, AutoEllipsis = true, Location = new Point(132, 118), Size = new Size(200, 18),
                Font = new Font("Segoe UI", 8f), UseMnemonic = false
            };
            send = new ChipButton
            {
                Text = "↑", Size = new Size(34, 34), Location = new Point(370, 108), Circle = true,
                Fill = Ch.Gold, Fore = Color.FromArgb(24, 22, 18), Font = new Font("Segoe UI Semibold", 12f)
            };
            box.Controls.AddRange(new Control[] { placeholder, input, mode, thumbs, attachBtn, hint, send });
            placeholder.BringToFront();
            // Positions everything from the carrier's current size: send at bottom right, attach
            // at bottom left, the hint stretched between them, the thumbnail strip right of the
            // mode chip, and the text box filling the gap between the top row and the toolbar, at
            // least P(24) high.
            box.Resize += (a, b) =>
            {
                int w = box.Width, h = box.Height, m = HiDpi.P(12);
                send.Location = new Point(w - send.Width - m, h - send.Height - HiDpi.P(10));
                attachBtn.Location = new Point(m, h - attachBtn.Height - HiDpi.P(13));
                hint.Location = new Point(attachBtn.Right + HiDpi.P(10), attachBtn.Top + (attachBtn.Height - hint.Height) / 2);
                hint.Width = Math.Max(HiDpi.P(40), send.Left - hint.Left - HiDpi.P(8));
                thumbs.Location = new Point(mode.Right + HiDpi.P(8), HiDpi.P(8));
                thumbs.Width = Math.Max(HiDpi.P(40), w - thumbs.Left - m);
                // one input always spans the carrier above the toolbar, of whatever height
                input.Location = new Point(HiDpi.P(14), HiDpi.P(42));
                input.Size = new Size(w - HiDpi.P(28), Math.Max(HiDpi.P(24), attachBtn.Top - HiDpi.P(48)));
                placeholder.Location = new Point(input.Left + 2, input.Top + 1);
                placeholder.Size = new Size(input.Width - 4, Math.Min(input.Height, HiDpi.P(42)));
            };
            bar.Controls.Add(box);

            // the conversation itself
            scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ch.Bg };
            content = new Panel { Location = new Point(0, 0), BackColor = Ch.Bg };
            scroll.Controls.Add(content);

            Controls.Add(scroll); Controls.Add(bar); Controls.Add(divider); Controls.Add(top);
            HiDpi.FitOnLoad(this);

            scroll.Resize += (a, b) => Relayout(false);
            // The send button doubles as the stop button while busy.
            send.Click += (a, b) => { if (busy) Stop(); else Send(); };
            input.KeyDown += (s, e) =>
            {
                // Shift+Enter is left alone; plain Enter sends, and SuppressKeyPress keeps the
                // newline out of the box.
                if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; Send(); }
            };
            input.TextChanged += (a, b) =>
            {
                placeholder.Visible = input.Text.Length == 0;
                input.RightToLeft = Ch.Rtl(input.Text) ? RightToLeft.Yes : RightToLeft.No;
            };
            // the prompt belongs to the carrier, so a click on it means the user
            // wants the chat box
            placeholder.Click += (a, b) => input.Focus();
            attachBtn.Click += (a, b) => Attach();
            mode.Text = planFirst ? "Plan first  ▾" : "Working in Auto  ▾";
            // A fresh menu is built on each click so its check marks reflect planFirst at that
            // moment.
            mode.Click += (a, b) =>
            {
                var menu = new ContextMenuStrip();
                var auto = new ToolStripMenuItem("Auto - build straight away") { Checked = !planFirst };
                var plan = new ToolStripMenuItem("Plan first - explain the plan, then wait for my OK") { Checked = planFirst };
                auto.Click += (p, q) => { planFirst = false; mode.Text = "Working in Auto  ▾"; };
                plan.Click += (p, q) => { planFirst = true; mode.Text = "Plan first  ▾"; };
                menu.Items.Add(auto); menu.Items.Add(plan); menu.Show(mode, new Point(0, mode.Height));
            };
            // KeyPreview is on, so Escape stops a request whichever control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && busy) Stop(); };
            anim.Tick += (a, b) =>
            {
                // Spin is static and advances 24 degrees per 60 ms tick, one full turn every 15
                // ticks (900 ms); only a running work panel is repainted.
                WorkItem.Spin = (WorkItem.Spin + 24f) % 360f;
                if (work != null && work.Running) work.Invalidate();
            };
            // Clearing Instance lets Open create a fresh window next time.
            // A finish still queued is dropped with the window, so busy is cleared here.
            FormClosed += (a, b) => { Instance = null; anim.Stop(); if (System.Threading.Interlocked.Exchange(ref finish, 2) == 1) busy = false; };

            // The static session is hooked again by each new window. A request still running from
            // an earlier window shows as busy here, and saved history is replayed in place of the
            // welcome card.
            HookSession();
            if (busy) SetBusy(true);
            if (history.Count == 0) ShowWelcome();
            else foreach (var restore in history.ToList()) Add(restore(), remember: false);
        }

        /// <summary>Wire the panel to the session's progress and confirm events.</summary>
        void HookSession()
        {
            session.Said += t =>
            {
                // Raised on whatever thread the session uses; Ui marshals to the window. The
                // factory is recorded so the reply reappears after reopening.
                Ui(() => Add(new AiTextItem(t), true, () => new AiTextItem(t)));
            };
            session.Step += (id, t, st) => Ui(() => { if (work != null) work.Set(id, t, st); });
            // Called from the request thread and blocks it: Invoke waits until the user answers
            // the Yes/No box, and only Yes returns true.
            session.Confirm = msg =>
            {
                bool ok = false;
                Invoke(new Action(() => ok = MessageBox.Show(this, msg, "Pelvatra AI",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes));
                return ok;
            };
        }

        /// <summary>
        /// Queues the action with BeginInvoke when called off the UI thread, runs it directly
        /// otherwise, and does nothing on a disposed window; any exception from the check, the
        /// queueing or a direct run is swallowed.
        /// </summary>
        void Ui(Action a) { try { if (!IsDisposed) { if (InvokeRequired) BeginInvoke(a); else a(); } } catch { } }

        /// <summary>
        /// Disposes every feed control and empties the list; history is left for the caller to
        /// clear.
        /// </summary>
        void ClearFeed()
        {
            foreach (var f in items) f.Dispose();
            items.Clear(); content.Controls.Clear(); Relayout(true);
        }

        void Add(FeedItem f, bool remember, Func<FeedItem> again = null)
        {
            if (remember && again != null) history.Add(again);
            // Lets an item that grows or collapses ask for a relayout.
            f.Changed = () => Relayout(true);
            items.Add(f); content.Controls.Add(f); Relayout(true);
        }

        /// <summary>
        /// Stacks every item top to bottom with margins of P(14) and gaps of P(12), each as tall as
        /// its Measure at the shared width. toEnd forces a scroll to the bottom; otherwise the view
        /// follows only if it was already within P(40) of the end. Example with P(40) at 40:
        /// content 1000 high, viewport 400, scrolled 580; 580 + 400 = 980 ≥ 960, so it stays
        /// pinned.
        /// </summary>
        void Relayout(bool toEnd)
        {
            // Resize can fire during construction before both panels exist.
            if (scroll == null || content == null) return;
            // Width is reduced by the vertical scrollbar width whether or not the bar is showing.
            int w = scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - HiDpi.P(4);
            int m = HiDpi.P(14);
            int y = HiDpi.P(14), itemW = Math.Max(HiDpi.P(120), w - 2 * m);
            // AutoScrollPosition.Y is zero or negative, so its negation is the distance scrolled.
            bool atEnd = toEnd || -scroll.AutoScrollPosition.Y + scroll.ClientSize.Height >= content.Height - HiDpi.P(40);
            content.SuspendLayout();
            foreach (var f in items)
            {
                int h = f.Measure(itemW);
                f.SetBounds(m, y, itemW, h);
                f.Invalidate();
                y += h + HiDpi.P(12);
            }
            content.ResumeLayout();
            content.Size = new Size(Math.Max(10, w), y + HiDpi.P(8));
            // Asking for a position past the end scrolls as far as possible, which shows the last
            // item.
            if (atEnd) scroll.AutoScrollPosition = new Point(0, content.Height);
        }

        void ShowWelcome()
        {
            // Clicking a tip only fills and focuses the input; the user still sends it. "Build
            // this  (attach ...)" becomes "Build this"; i > 0 keeps a tip that starts with the
            // marker whole.
            Add(new WelcomeItem(Tips, t =>
            {
                // a tip ends with an explanation in brackets - send only the request
                int i = t.IndexOf("  (");
                input.Text = i > 0 ? t.Substring(0, i) : t;
                input.Focus(); input.SelectionStart = input.Text.Length;
            }), remember: false);
        }

        // ------------------------------------------------------------------
        void Attach()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Image or PDF|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.pdf|Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp|PDF|*.pdf|All files|*.*",
                Title = "Attach a reference image, sketch, plan or PDF"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Cleared before reading, so a failed or refused file leaves no attachment.
                    ClearAttachment();
                    var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                    if (ext == ".pdf")
                    {
                        var bytes = File.ReadAllBytes(dlg.FileName);
                        // 28 × 1024 × 1024 = 29,360,128 bytes; a larger PDF is refused whole.
                        if (bytes.Length > 28 * 1024 * 1024)
                        {
                            MessageBox.Show(this, "This PDF is too large (max 28 MB). Please attach a smaller one or export the pages you need.", "Pelvatra AI");
                            return;
                        }
                        attachedPdf = bytes; attachedPdfName = Path.GetFileName(dlg.FileName);
                        AddThumb(null, "PDF  ·  " + attachedPdfName);
                        return;
                    }
                    // Reachable only through the All files filter; these extensions get an export
                    // hint instead of being tried as an image.
                    if (ext == ".dwg" || ext == ".dxf" || ext == ".rvt")
                    {
                        MessageBox.Show(this, "CAD and Revit files cannot be read directly. Please export the drawing to PDF (or an image) and attach that - I will read it.", "Pelvatra AI");
                        return;
                    }
                    // Any other file is treated as an image, and one that cannot be decoded throws
                    // into the catch below. Both the 1568 send copy and the 160 preview are made
                    // inside the using because the source is disposed after it.
                    using (var img = Image.FromFile(dlg.FileName))
                    {
                        attached = Jpeg(img, 1568);
                        attachedThumb = Thumb(img, 160);
                    }
                    AddThumb(attachedThumb, Path.GetFileName(dlg.FileName));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "This file could not be read: " + ex.Message, "Pelvatra AI");
                }
            }
        }

        void AddThumb(Image img, string name)
        {
            // Only one attachment is shown; a PDF passes no image and gets only its label.
            thumbs.Controls.Clear();
            int s = HiDpi.P(26);
            if (img != null)
                thumbs.Controls.Add(new PictureBox
                {
                    Image = img, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(s, s),
                    Margin = new Padding(0, 0, HiDpi.P(6), 0), BackColor = Color.White
                });
            var lab = new Label
            {
                Text = name, ForeColor = Ch.Muted, AutoSize = false, AutoEllipsis = true,
                Size = new Size(HiDpi.P(120), s), TextAlign = ContentAlignment.MiddleLeft, Font = Ch.Small,
                UseMnemonic = false
            };
            var x = new Label { Text = "✕", ForeColor = Ch.Muted, AutoSize = false, Size = new Size(HiDpi.P(18), s), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Font = Ch.Small };
            // The ✕ drops the attachment from the fields as well as from the strip.
            x.Click += (a, b) => ClearAttachment();
            thumbs.Controls.Add(lab); thumbs.Controls.Add(x);
        }

        void ClearAttachment()
        {
            attached = null; attachedThumb = null; attachedPdf = null; attachedPdfName = null;
            thumbs.Controls.Clear();
        }

        /// <summary>
        /// Scales down only: 3000 × 2000 with side 160 gives s ≈ 0.0533 and a 160 × 106 bitmap,
        /// while 100 × 80 stays 100 × 80. The white fill flattens transparency, and the caller owns
        /// the returned bitmap.
        /// </summary>
        static Image Thumb(Image src, int side)
        {
            double s = Math.Min(1.0, side / (double)Math.Max(src.Width, src.Height));
            var bmp = new Bitmap(Math.Max(1, (int)(src.Width * s)), Math.Max(1, (int)(src.Height * s)));
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0, 0, bmp.Width, bmp.Height); }
            return bmp;
        }

        /// <summary>
        /// Same scaling as Thumb, then JPEG at quality 88: a 4000 × 3000 photo with maxSide 1568
        /// becomes 1568 × 1176. Max(1, …) keeps a very thin image at least one pixel across.
        /// </summary>
        public static byte[] Jpeg(Image src, int maxSide)
        {
            double s = Math.Min(1.0, maxSide / (double)Math.Max(src.Width, src.Height));
            using (var bmp = new Bitmap(Math.Max(1, (int)(src.Width * s)), Math.Max(1, (int)(src.Height * s))))
            {
                using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0, 0, bmp.Width, bmp.Height); }
                using (var ms = new MemoryStream())
                {
                    var enc = System.Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/jpeg");
                    var p = new System.Drawing.Imaging.EncoderParameters(1);
                    p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                    bmp.Save(ms, enc, p); return ms.ToArray();
                }
            }
        }

        // ------------------------------------------------------------------
        void Stop()
        {
            // Only sets the session's flag and the hint; the worker keeps running until Ask
            // returns, and the finish then passes session.Cancel to the work panel.
            session.Cancel = true;
            hint.Text = "Stopping after this step...";
        }

        void Send() { Send(null); }
        /// <summary>
        /// forced comes from the Continue building notice: it bypasses the input box, leaves what
        /// the user has typed there, and skips the plan-first suffix.
        /// </summary>
        void Send(string forced)
        {
            if (busy) return;
            string text = forced ?? input.Text.Trim();
            // An attachment alone is enough to send; the default prompt then depends on whether it
            // is a PDF.
            if (text.Length == 0 && attached == null && attachedPdf == null) return;
            if (text.Length == 0) text = attachedPdf != null ? "Read the attached PDF and help with it." : "Build this";
            if (!PelvatraCloud.Configured)
            {
                MessageBox.Show(this, "Pelvatra Cloud is not set up (cloud.json next to the plugin). The AI chat runs through your Pelvatra server.", "Pelvatra AI");
                return;
            }
            // Both cloud checks run before anything changes, so a refusal leaves the input and
            // attachment in place.
            if (!PelvatraCloud.EnsureAi(this)) return;
            // The welcome card goes away with the first real message.
            items.Where(i => i is WelcomeItem).ToList().ForEach(i => { items.Remove(i); content.Controls.Remove(i); i.Dispose(); });
            if (chatTitle == "New chat")
            {
                // The first message names the chat: past 40 characters it is cut to 40, trailing
                // spaces trimmed and an ellipsis added.
                chatTitle = text.Length > 40 ? text.Substring(0, 40).TrimEnd() + "…" : text;
                title.Text = chatTitle;
            }
            // A PDF is named in the user bubble; an image shows as its thumbnail instead.
            string shown = text + (attachedPdf != null ? "\n[PDF: " + attachedPdfName + "]" : "");
            // Copied to locals because ClearAttachment nulls the fields before the worker reads
            // them.
            var img = attached; var thumb = attachedThumb; var pdf = attachedPdf; var pdfName = attachedPdfName;
            Add(new UserItem(shown, thumb), true, () => new UserItem(shown, thumb));
            ClearAttachment();
            if (forced == null) input.Text = "";

            // plan-first mode asks for an explanation before anything is built
            string send = text;
            if (planFirst && forced == null)
                send += "\n\n(Mode: plan first - tell me what you read and your step plan in a few lines, then wait for my OK before building.)";

            // busy is set on the UI thread before the worker starts, so another Enter or click
            // returns early.
            busy = true; SetBusy(true);
            work = new WorkItem();
            // Captured so the finish updates this request's panel even if work is replaced
            // meanwhile.
            var myWork = work;
            Add(work, false);
            anim.Start();
            SafeThreads.Make(() =>
            {
                string error = null;
                // An exception from Ask becomes an error line in the feed and is written to the
                // log.
                try { session.Ask(send, img, pdf, pdfName); }
                catch (Exception ex) { error = ex.Message; Log.Write("AI chat error: " + ex); }
                // A closed window gets no finish: busy is cleared here and a window opened since
                // is reset.
                if (System.Threading.Interlocked.CompareExchange(ref finish, 1, 0) != 0)
                {
                    // finish was not 0, which here means the window was closed, so nothing is
                    // queued to it: the worker clears the static busy flag itself and resets the
                    // hint on any window opened since.
                    busy = false;
                    var w = Instance;
                    if (w != null) w.Ui(() => { w.SetBusy(false); w.hint.Text = "Enter to send  ·  Esc to stop"; });
                    return;
                }
                Ui(() =>
                {
                    // Resetting finish to 0 readies the window for its next request.
                    finish = 0; busy = false; SetBusy(false); anim.Stop();
                    myWork.Finish(session.Cancel, error != null);
                    // An error takes priority; the out-of-steps notice appears only when the
                    // session hit its step limit and was not cancelled. Its first button has no
                    // action, and the second resends a fixed continue prompt as a forced message.
                    if (error != null) Add(new AiTextItem("⚠  " + error), false);
                    else if (session.OutOfSteps && !session.Cancel)
                        Add(new NoticeItem(
                            "Used all " + session.MaxRounds + " steps for this request. The work is not finished yet - continue to let Pelvatra AI keep building from where it stopped.",
                            new[] { "Looks good", "Continue building" },
                            new Action[] { null, () => Send("Continue building from where you stopped. Look at the model first if useful.") }), false);
                    // A negative Remaining shows the plain hint instead of a credit count.
                    if (session.Remaining >= 0)
                        hint.Text = session.Remaining + " AI credits left  ·  Enter to send";
                    else
                        hint.Text = "Enter to send  ·  Esc to stop";
                });
            }).Start();
        }

        /// <summary>
        /// Turns the send button into a stop square and disables attaching while busy; the hint is
        /// restored by the finish, not here.
        /// </summary>
        void SetBusy(bool on)
        {
            send.Text = on ? "■" : "↑";
            send.Fill = on ? Ch.Card2 : Ch.Gold;
            send.Fore = on ? Ch.Text : Color.FromArgb(24, 22, 18);
            send.Invalidate();
            attachBtn.Enabled = !on;
            if (on) hint.Text = "Working  ·  Esc to stop";
        }

        /// <summary>
        /// Demo helper: show a reference conversation and the steps of a build
        /// without live AI calls.
        /// stage 1..11 reveals the steps of the demo build progressively.
        /// </summary>
        public void Demo(Image reference, int stage)
        {
            // Removes the welcome card, then builds a fixed feed without calling the session.
            items.Where(i => i is WelcomeItem).ToList()
                .ForEach(i => { items.Remove(i); content.Controls.Remove(i); });
            chatTitle = "Build this"; title.Text = chatTitle;
            Add(new UserItem("Build this", reference != null ? Thumb(reference, 160) : null), false);

            work = new WorkItem();
            Add(work, false);
            string[] labels = {
                "Reading scene",
                "Building  ·  Ground and context",
                "Building  ·  Stepped podium with courtyards",
                "Building  ·  Four towers, rounded corners",
                "Looking at the model",
                "Building  ·  Tower facade fins",
                "Building  ·  Red diagonal structure",
                "Building  ·  Sky bridges",
                "Building  ·  Green roofs and terraces",
                "Building  ·  Roof drums",
                "Looking at the model" };
            // stage 3 sets labels 0-2 as steps 1-3, with status 4 for the reading step and 1 for
            // the rest, then label 3 as step 4 with status 0; stage 11 or more sets all eleven and
            // finishes the panel. Building steps get 40 + i × 37 pieces, so i = 1 shows 77.
            int shown = Math.Min(labels.Length, stage);
            for (int i = 0; i < shown; i++)
                work.Set(i + 1, labels[i] + (i > 0 && labels[i].StartsWith("Building") ? "  ·  " + (40 + i * 37) + " pieces" : ""),
                         labels[i] == "Reading scene" ? 4 : 1);
            if (shown < labels.Length)
                work.Set(shown + 1, labels[shown], 0);
            else
                work.Finish(false, false);

            // The closing summary appears only at the final stage.
            if (shown >= labels.Length)
                Add(new AiTextItem("Built it in 11 steps: a stepped 3-level podium with two planted courtyards, four towers "
                    + "(62, 78, 96 and 120 m) with rounded corners and white fins every 1.2 m, the red diagonal structure, "
                    + "two sky bridges, green roofs and roof drums. Everything is on layers (Podium, Towers, Fins, "
                    + "Structure, Bridges, Landscape, Roofs) in the 3D view \"Pelvatra AI - Build\"."), false);
            anim.Start();
        }

        /// <summary>
        /// Brings an existing window forward and restores it from minimized instead of creating a
        /// second one; a disposed window is replaced.
        /// </summary>
        public static void Open()
        {
            if (Instance != null && !Instance.IsDisposed)
            {
                Instance.Activate();
                if (Instance.WindowState == FormWindowState.Minimized) Instance.WindowState = FormWindowState.Normal;
                return;
            }
            Instance = new AiChatWindow();
            // Owned by the Revit main window; a zero handle owns nothing.
            IWin32Window owner = Commands.RevitOwner.Instance;
            if (owner.Handle == IntPtr.Zero) Instance.Show(); else Instance.Show(owner);
        }
    }
}
